/*
 * Contract for one navigation step: title texts, back permission, its NavigationManager and a
 * result callback.
 */
namespace LanlaNia.MobileApp.Droid
{
	public interface INavigationStep
	{
		string Title { get; }
		string Subtitle { get; }
		bool AllowBack { get; }
		NavigationManager NavigationManager { get; set; }
		void SetResult(int code, object result);
	}
}
