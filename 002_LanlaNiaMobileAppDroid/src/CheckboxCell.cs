/*
 * Boolean field cell with a switch beside the base content. Binding sets the switch from the
 * field's bool value, and each toggle reports "1" or "0" through NotifyValueChanged.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace LanlaNia.MobileApp.Droid
{
  internal class CheckboxCell : DetailCellBase, CompoundButton.IOnCheckedChangeListener
  {
    private Switch switchView;
    
    public CheckboxCell(ViewGroup parent) : base(parent)
    {
      switchView = new Switch (parent.Context) {
        LayoutParameters = WrapContent,
        Focusable = false
      };
      switchView.SetOnCheckedChangeListener (this);
      AddContentView (switchView, 1);
    }

    protected override void UpdateUI ()
    {
      base.UpdateUI ();
      // Read-only cells keep the switch visible but disabled.
      switchView.Enabled = !ReadOnly;
    }

    public override void BindToField(TaskField field, bool readOnlyOverride)
    {
      base.BindToField(field, readOnlyOverride);
      // The value must be a boxed bool; setting Checked fires OnCheckedChanged when the state
      // actually changes.
      switchView.Checked = (bool)field.Value;
    }

    public void OnCheckedChanged (CompoundButton buttonView, bool isChecked)
    {
      NotifyValueChanged (isChecked ? "1" : "0");
    }
  }
}
