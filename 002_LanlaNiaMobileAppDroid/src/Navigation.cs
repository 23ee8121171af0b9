/*
 * Runs a fragment-based, step-by-step navigation inside an activity and uses it for the pairing,
 * unpairing and single-field task screens. NavigationManager counts the pushed steps and tags each
 * fragment "step" plus its number. Every step after the first goes on the fragment back stack. A
 * pop stores a code and result, and the back-stack-changed handler hands them to the step that
 * becomes the top. NavigationActivity connects the toolbar, the back button and saved state to the
 * manager. Each step exposes a title, a subtitle and whether back is allowed, and UpdateUI copies
 * these to the action bar.
 */
using Android.Animation;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using Google.Android.Material.TextField;
using Plugin.FirebasePushNotification;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LanlaNia.MobileApp.Properties;
using Xamarin.Essentials;
using ZXing;
using ZXing.Net.Mobile.Android;
using static Android.Widget.TextView;
using AlertDialog = Android.App.AlertDialog;
using Fragment = AndroidX.Fragment.App.Fragment;
using FragmentManager = AndroidX.Fragment.App.FragmentManager;
using Result = Android.App.Result;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LanlaNia.MobileApp.Droid
{
    /// <summary>
    /// Blocks touch input on the activity window while animations run. animCount is static, so all
    /// instances share it. The window becomes untouchable when the count goes from 0 to 1 and
    /// touchable again only when it falls back to 0. Example with two overlapping animations: start
    /// gives 1 and sets the flag, start gives 2, end gives 1 and keeps the flag, end gives 0 and
    /// clears it.
    /// </summary>
    public class DisableInteractionAnimationListener : Java.Lang.Object, Animation.IAnimationListener
    {
        static int animCount = 0;
        Window window;

        public DisableInteractionAnimationListener(Fragment fragment)
        {
            // The window is captured at construction, so the fragment must already be attached to
            // an activity.
            window = fragment.Activity.Window;
        }

        public void OnAnimationStart(Animation animation)
        {
            // Interlocked keeps the shared counter consistent, and only the first running
            // animation sets the flag.
            if (Interlocked.Increment(ref DisableInteractionAnimationListener.animCount) == 1)
            {
                try
                {
                    window.SetFlags(WindowManagerFlags.NotTouchable, WindowManagerFlags.NotTouchable);
                }
                catch (Exception ex)
                {
                    // A failure while changing the window flags is logged and swallowed, so the
                    // animation still proceeds.
                    AppContext.LogError(ex);
                }
            }
        }

        public void OnAnimationEnd(Animation animation)
        {
            // Only the last animation to end clears the flag.
            if (Interlocked.Decrement(ref DisableInteractionAnimationListener.animCount) == 0)
            {
                try
                {
                    window.ClearFlags(WindowManagerFlags.NotTouchable);
                }
                catch (Exception ex)
                {
                    AppContext.LogError(ex);
                }
            }
        }

        /// <summary>
        /// Repeats leave the count unchanged, so a repeating animation keeps the window blocked
        /// until it ends.
        /// </summary>
        public void OnAnimationRepeat(Animation animation)
        {
        }
    }

    /// <summary>
    /// Base fragment for a navigation step. The Title, Subtitle and AllowBack setters refresh the
    /// action bar through the owning NavigationManager once one is assigned. Values set earlier,
    /// for example in a constructor, are only stored and appear at the next UpdateUI.
    /// </summary>
    public class NavigationStepFragment : Fragment, INavigationStep
    {
        string title;
        string subtitle;
        bool allowBack;

        /// <summary>
        /// Back is allowed by default, and subclasses turn it off in their own constructors. The
        /// backing field starts false, so this assignment does change it.
        /// </summary>
        public NavigationStepFragment()
        {
            AllowBack = true;
        }

        public NavigationManager NavigationManager { get; set; }

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                // An unchanged value skips the action bar refresh.
                if (title != value)
                {
                    title = value;
                    this.NavigationManager?.UpdateUI(this);
                }
            }
        }

        public string Subtitle
        {
            get
            {
                return subtitle;
            }
            set
            {
                if (subtitle != value)
                {
                    subtitle = value;
                    this.NavigationManager?.UpdateUI(this);
                }
            }
        }

        public bool AllowBack
        {
            get
            {
                return allowBack;
            }
            set
            {
                if (allowBack != value)
                {
                    allowBack = value;
                    this.NavigationManager?.UpdateUI(this);
                }
            }
        }

        /// <summary>
        /// nextAnim is the resource chosen in PushStep's SetCustomAnimations, or 0 when enter
        /// animations are suppressed.
        /// </summary>
        public override Animation OnCreateAnimation(int transit, bool enter, int nextAnim)
        {
            return OSUtilities.LoadAnimationWithNoInteraction(this, nextAnim);
        }

        /// <summary>
        /// Receives the code and result given to NavigationManager.PopStep when this step becomes
        /// the top again. The base version ignores them.
        /// </summary>
        public virtual void SetResult(int code, object result)
        {
        }
    }

    public class NavigationManager
    {
        /// <summary>
        /// Invoked after each back stack change that leaves a top step, once that step's UI has
        /// been applied.
        /// </summary>
        public Action OnNavigate;
        /// <summary>
        /// Container view id; each step replaces the previous one inside it.
        /// </summary>
        int contentFrameId;
        /// <summary>
        /// Number of pushed steps. Steps are numbered from 1, and the top step is the one numbered
        /// stepCount.
        /// </summary>
        int stepCount = 0;
        /// <summary>
        /// Added to each step number in its tag, so managers with different offsets on one fragment
        /// manager get distinct tags.
        /// </summary>
        int startStepOffset = 0;
        /// <summary>
        /// A pending pop result, where code 0 means nothing is pending. This is why PopStep with
        /// code 0 delivers nothing.
        /// </summary>
        int lastCode = 0;
        object lastResult;

        public NavigationManager(AppCompatActivity activity, int contentFrameId, int startStepOffset = 0)
        {
            Activity = activity;
            this.contentFrameId = contentFrameId;
            this.stepCount = 0;
            this.startStepOffset = startStepOffset;
            // Every back stack change, whether from a push, a pop or a restore, goes through the
            // handler.
            this.FragmentManager.BackStackChanged += FragmentManager_BackStackChanged;
        }

        /// <summary>
        /// Runs after the fragment manager applies a back stack change. A pending result is
        /// delivered once and then cleared, so a later push does not deliver it again.
        /// </summary>
        private void FragmentManager_BackStackChanged(object sender, EventArgs e)
        {
            var top = this.TopStep();
            if (top != null)
            {
                if (lastCode != 0)
                {
                    top.SetResult(lastCode, lastResult);
                    lastCode = 0;
                    lastResult = null;
                }
                this.UpdateUI(top);
                OnNavigate?.Invoke();
            }
        }

        string GetStepTag(int step)
        {
            // Example: with offset 0, step 3 gives "step3"; with offset 10 it gives "step13".
            return "step" + (startStepOffset + step);
        }

        /// <summary>
        /// Rebuilds the steps from a bundle written by SaveState. It reads the count and fetches
        /// each fragment by its tag, then replaces it into the content frame. As in PushStep, step
        /// 1 gets no back stack entry and later steps do, so back pops them in order.
        /// </summary>
        public void RestoreState(Bundle state)
        {
            if (state != null)
            {
                // The current count is kept if the bundle has no "stepCount".
                stepCount = state.GetInt("stepCount", stepCount);
                for (int i = 1; i <= stepCount; i++)
                {
                    var tag = GetStepTag(i);
                    var fragment = this.Activity.SupportFragmentManager.GetFragment(state, tag);

                    // A fragment whose view sits in a parent other than the content frame is
                    // removed first, so the replace below can re-add it into the right container.
                    if (fragment.View != null)
                    {
                        var parentId = ((View)fragment.View.Parent).Id;
                        if (parentId != this.contentFrameId)
                        {
                            this.FragmentManager.BeginTransaction().Remove(fragment).Commit();
                        }
                    }

                    var transaction = this.FragmentManager.BeginTransaction();
                    transaction.Replace(this.contentFrameId, fragment, tag);
                    if (i > 1)
                    {
                        transaction.AddToBackStack(tag);
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Writes the count and a fragment reference for steps 1 to stepCount, using the same keys
        /// RestoreState reads. Nothing is written when the bundle is null.
        /// </summary>
        public void SaveState(Bundle outState)
        {
            if (outState != null)
            {
                var fragmentManager = Activity.SupportFragmentManager;
                outState.PutInt("stepCount", stepCount);
                for (int i = 1; i <= stepCount; i++)
                {
                    var tag = GetStepTag(i);
                    var fragment = fragmentManager.FindFragmentByTag(tag);
                    fragmentManager.PutFragment(outState, tag, fragment);
                }
            }
        }

        public void UpdateUI()
        {
            this.UpdateUI(TopStep());
        }

        /// <summary>
        /// Makes this manager the step's owner, so the step's later property changes refresh the
        /// bar. The up arrow is shown only when the step allows back.
        /// </summary>
        public virtual void UpdateUI(INavigationStep top)
        {
            top.NavigationManager = this;
            Activity.SupportActionBar.Title = top.Title;
            Activity.SupportActionBar.Subtitle = top.Subtitle;
            Activity.SupportActionBar.SetDisplayHomeAsUpEnabled(top.AllowBack);
            Activity.SupportActionBar.Show();
        }

        public int CurrentStep
        {
            get { return this.stepCount; }
            // Changes only the counter, not the fragments, so tags and count can fall out of step
            // if it is misused.
            internal set { this.stepCount = value; }
        }

        /// <summary>
        /// The count is incremented first, and the fragment is tagged with the new number. Step 1
        /// replaces the content without a back stack entry, so the fragment manager cannot pop it.
        /// Later steps get custom animations and a back stack entry named by their tag.
        /// suppressEnterAnimations zeroes only the forward enter and exit animations; the pop
        /// animations are always set.
        /// </summary>
        public void PushStep(Fragment item, bool suppressEnterAnimations = false)
        {
            var tag = GetStepTag(++stepCount);
            var transaction = this.FragmentManager.BeginTransaction();
            if (stepCount > 1)
            {
                transaction.SetCustomAnimations(
                    suppressEnterAnimations ? 0 : Resource.Animation.navigate_enter,
                    suppressEnterAnimations ? 0 : Resource.Animation.navigate_exit,
                    Resource.Animation.navigate_pop_enter,
                    Resource.Animation.navigate_pop_exit);
                transaction.Replace(contentFrameId, item, tag);
                transaction.AddToBackStack(tag);
            }
            else
            {
                transaction.Replace(contentFrameId, item, tag);
            }
            // Allows a push after the activity state has been saved, for example from a late async
            // callback, though such a push may be lost on restore.
            transaction.CommitAllowingStateLoss();
            // The first step adds no back stack entry, so BackStackChanged does not fire for it
            // and the UI is updated here. This cast needs the first step to implement
            // INavigationStep.
            if (stepCount == 1)
            {
                this.UpdateUI((INavigationStep)item);
            }
        }

        public bool AllowBack
        {
            get { return TopStep().AllowBack; }
        }

        /// <summary>
        /// Looks up by tag, so it returns null when no fragment with that tag is in the fragment
        /// manager.
        /// </summary>
        public Fragment GetStep(int step)
        {
            return FragmentManager.FindFragmentByTag(GetStepTag(step));
        }

        public INavigationStep TopStep()
        {
            return (INavigationStep)GetStep(stepCount);
        }

        /// <summary>
        /// Returns true when back is blocked, so the caller treats the press as consumed. Otherwise
        /// it pops, and returns false only at step 1.
        /// </summary>
        public bool HandleBack()
        {
            if (!this.AllowBack)
            {
                return true;
            }
            return this.PopStep();
        }

        /// <summary>
        /// At step 1 nothing is on the back stack, so it returns false and changes nothing.
        /// Otherwise the code and result are stored for the back stack handler, which runs after
        /// the asynchronous pop. The counter is decremented immediately, so in that handler TopStep
        /// already points at the step being revealed.
        /// </summary>
        public bool PopStep(int code = 0, object result = null)
        {
            if (stepCount == 1)
            {
                return false;
            }
            lastCode = code;
            lastResult = result;
            FragmentManager.PopBackStack();
            --stepCount;
            return true;
        }

        /// <summary>
        /// Pops one back stack entry per step, synchronously, until the count equals step. For
        /// example, going from 4 to PopToStep(2) pops twice. No code or result is passed, and the
        /// return value tells whether anything was popped.
        /// </summary>
        public bool PopToStep(int step)
        {
            bool any = false;
            while (stepCount > step)
            {
                FragmentManager.PopBackStackImmediate();
                any = true;
                --stepCount;
            }
            return any;
        }

        public bool PopAllSteps()
        {
            // Returns to step 1, the only step without a back stack entry.
            return PopToStep(1);
        }

        AppCompatActivity Activity { get; set; }

        FragmentManager FragmentManager
        {
            get { return Activity.SupportFragmentManager; }
        }
    }

    /// <summary>
    /// Base activity that hosts a NavigationManager in the navigation layout. Subclasses call the
    /// two-argument OnCreate from their own OnCreate and pass a factory for the first step. The
    /// factory runs only on a fresh start, because a recreated activity restores its steps from
    /// saved state.
    /// </summary>
    public abstract class NavigationActivity : AppCompatActivity
    {
        public NavigationManager NavigationManager { get; private set; }

        protected void OnCreate(Android.OS.Bundle savedInstanceState, Func<Fragment> firstFragmentFactory)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.navigation);
            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetHomeButtonEnabled(true);
            // Offset 0, so the tags are "step1", "step2" and so on.
            this.NavigationManager = new NavigationManager(this, Resource.Id.navigationSpin, 0);
            if (savedInstanceState != null)
            {
                NavigationManager.RestoreState(savedInstanceState);
            }
            else
            {
                NavigationManager.PushStep(firstFragmentFactory(), false);
            }
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            // The steps are written before the base call, so they go into the same bundle the base
            // saves.
            NavigationManager.SaveState(outState);
            base.OnSaveInstanceState(outState);
        }

        /// <summary>
        /// The toolbar up arrow behaves exactly like back.
        /// </summary>
        public override bool OnSupportNavigateUp()
        {
            return HandleBack();
        }

        public override void OnBackPressed()
        {
            // HandleBack in this class always returns true, so the default back behaviour runs
            // only if an override returns false.
            if (!HandleBack())
            {
                base.OnBackPressed();
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The Home item is handled the same way as back; every other item falls through to the
            // base.
            if (item.ItemId == Android.Resource.Id.Home && HandleBack())
            {
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// A blocked back consumes the press. On the first step PopStep returns false, so the
        /// activity finishes with Canceled, which lets back from the first step cancel the whole
        /// flow.
        /// </summary>
        protected virtual bool HandleBack()
        {
            if (!NavigationManager.AllowBack)
            {
                return true;
            }
            if (!NavigationManager.PopStep())
            {
                SetResult(Result.Canceled);
                Finish();
            }
            return true;
        }
    }

    /// <summary>
    /// Pairing flow. Devices without a camera start directly at login with back disabled, so back
    /// cannot close the activity from there; other devices start at the instructions. The
    /// ConfigurationChanges setting keeps rotation and screen-size changes from recreating the
    /// activity.
    /// </summary>
    [Activity(ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class PairActivity : NavigationActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState, () =>
            {
                if (!OSUtilities.HasCamera(this))
                {
                    return new PairLoginFragment() { AllowBack = false };
                }
                return new PairInstructionsFragment();
            });
        }
    }

    /// <summary>
    /// First pairing step on devices with a camera: it offers a QR scan or a login. Back is
    /// disabled.
    /// </summary>
    public class PairInstructionsFragment : NavigationStepFragment
    {
        public PairInstructionsFragment()
        {
            Title = Res.TitlePairInstructions;
            AllowBack = false;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.pair_instructions, container, false);
            var text = view.FindViewById<TextView>(Resource.Id.instructionsText);
            // ApplicationInfo.AppDomain is inserted into the instructions text.
            text.Text = string.Format(Res.PairingInstructions, ApplicationInfo.AppDomain);
            var scanQrButton = view.FindViewById<Button>(Resource.Id.scanQrButton);
            scanQrButton.Text = Res.ActionScanQR;
            scanQrButton.Click += (_, __) => CheckCameraPermission(false);
            var loginButton = view.FindViewById<TextView>(Resource.Id.loginButton);
            // The URLSpan with "#" only makes the text look like a link; the Click handler below
            // does the navigation.
            loginButton.SetText(OSUtilities.Append(new Android.Text.SpannableStringBuilder(),
                Res.ActionLogin, new Android.Text.Style.URLSpan("#")), BufferType.Spannable);
            loginButton.Click += (_, __) => this.NavigationManager.PushStep(new PairLoginFragment());
            return view;
        }

        /// <summary>
        /// The button calls this with false, which hands the camera and flashlight check to
        /// PermissionRequester with this method as the callback. A call with true pushes the scan
        /// step.
        /// </summary>
        void CheckCameraPermission(bool granted)
        {
            if (granted)
            {
                this.NavigationManager.PushStep(new PairScanCodeFragment());
            }
            else
            {
                PermissionRequester.CheckPermissions(new string[]
                    {
                        Android.Manifest.Permission.Camera,
                        Android.Manifest.Permission.Flashlight
                    },
                    this, Res.NeedCameraAccessTitle, Res.NeedCameraAccessMessage, CheckCameraPermission);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // Forwards the result to PermissionRequester so a pending check can finish.
            PermissionRequester.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }

    /// <summary>
    /// Login step that registers the device user by email and password and then moves on to pairing
    /// progress.
    /// </summary>
    public class PairLoginFragment : NavigationStepFragment
    {
        /// <summary>
        /// Source for the login request in flight, otherwise null; OnStop cancels through it.
        /// </summary>
        CancellationTokenSource cancellationTokenSource;

        public PairLoginFragment()
        {
            Title = Res.TitlePairLogin;
            AllowBack = true;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.pair_login, container, false);
            var loginButton = view.FindViewById<Button>(Resource.Id.loginButton);
            loginButton.Text = Res.ActionLogin;
            // Both the button and the keyboard's Done action lead to DoLogin.
            loginButton.Click += async (sender, args) =>
            {
                await DoLogin();
            };
            var passwordText = view.FindViewById<TextInputEditText>(Resource.Id.passwordText);
            passwordText.SetImeActionLabel(Res.ActionLogin, Android.Views.InputMethods.ImeAction.Done);
            passwordText.EditorAction += async (sender, args) =>
            {
                if (args.ActionId == Android.Views.InputMethods.ImeAction.Done)
                {
                    // Marking the action handled stops the default Done handling from running as
                    // well.
                    args.Handled = true;
                    await DoLogin();
                }
            };
            return view;
        }

        public override void OnStop()
        {
            this.cancellationTokenSource?.Cancel();
            base.OnStop();
        }

        /// <summary>
        /// Checks the email first, then the password, and shows an error only on the first empty
        /// one. When both are filled, the inputs are disabled and back is blocked for the length of
        /// the request. The finally block restores them whatever the outcome, including the early
        /// return.
        /// </summary>
        async System.Threading.Tasks.Task DoLogin()
        {
            var loginButton = View.FindViewById<Button>(Resource.Id.loginButton);
            var emailLayout = View.FindViewById<TextInputLayout>(Resource.Id.emailLayout);
            var emailText = View.FindViewById<TextInputEditText>(Resource.Id.emailText);
            var passwordLayout = View.FindViewById<TextInputLayout>(Resource.Id.passwordLayout);
            var passwordText = View.FindViewById<TextInputEditText>(Resource.Id.passwordText);
            if (emailText.Text.Length == 0)
            {
                emailLayout.Error = Res.ErrorEmailRequired;
            }
            else if (passwordText.Text.Length == 0)
            {
                passwordLayout.Error = Res.ErrorPasswordRequired;
            }
            else
            {
                emailLayout.Error = null;
                passwordLayout.Error = null;
                loginButton.Enabled = emailLayout.Enabled = passwordLayout.Enabled = false;
                bool allowBackBackup = this.AllowBack;
                this.AllowBack = false;
                try
                {
                    PairingData[] result;
                    // The source is disposed once the await completes, and the field is cleared so
                    // OnStop will not cancel a disposed source.
                    using (cancellationTokenSource = new CancellationTokenSource())
                    {
                        result = await MobileAPI.RegisterDeviceUser(emailText.Text, passwordText.Text, cancellationTokenSource.Token);
                    }
                    cancellationTokenSource = null;
                    // A null result means the credentials were rejected, and the error is shown on
                    // the password field.
                    if (result == null)
                    {
                        passwordLayout.Error = Res.ErrorLoginIncorrect;
                        return;
                    }
                    else if (result.Length == 1)
                    {
                        // With a single match, the domain and user GUID go into the activity
                        // intent extras that PairProgressFragment reads.
                        Activity.Intent.PutExtra("Domain", result[0].Domain);
                        Activity.Intent.PutExtra("UserGuid", result[0].UserGuid.ToString());
                        this.NavigationManager.PushStep(new PairProgressFragment());
                    }
                    else
                    {
                        // Any other length shows a domain picker, and the chosen entry is stored
                        // and pushed the same way.
                        new AlertDialog.Builder(this.Context).SetTitle(Res.TitleSelectDomain)
                            .SetAdapter(new DomainGuidListAdapter(this.Context, result), (dialog, args) =>
                            {
                                Activity.Intent.PutExtra("Domain", result[args.Which].Domain);
                                Activity.Intent.PutExtra("UserGuid", result[args.Which].UserGuid.ToString());
                                this.NavigationManager.PushStep(new PairProgressFragment());
                            }).Create().Show();
                    }
                }
                catch (Exception ex)
                {
                    // If the filter returns null, the network error message is shown; otherwise
                    // the general one.
                    ex = NetworkExceptionFilter.Instance.Filter(ex);
                    passwordLayout.Error = ex == null ? Res.ErrorNetwork : Res.ErrorGeneral;
                }
                finally
                {
                    cancellationTokenSource = null;
                    loginButton.Enabled = emailLayout.Enabled = passwordLayout.Enabled = true;
                    this.AllowBack = allowBackBackup;
                }
            }
        }

        /// <summary>
        /// Shows each entry's Domain in the platform's checked list item, overwriting the text the
        /// base adapter set.
        /// </summary>
        class DomainGuidListAdapter : ArrayAdapter<PairingData>
        {
            public DomainGuidListAdapter(Context context, PairingData[] data) : base(context, Android.Resource.Layout.SimpleListItemChecked, Android.Resource.Id.Text1, data) { }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                View resultView = base.GetView(position, convertView, parent);
                TextView text = resultView.FindViewById<TextView>(Android.Resource.Id.Text1);
                text.Text = GetItem(position).Domain;
                return resultView;
            }
        }
    }

    /// <summary>
    /// Pairing progress step. It reads UserGuid and Domain from the activity intent and pairs on
    /// each start and on retry.
    /// </summary>
    public class PairProgressFragment : NavigationStepFragment
    {
        CancellationTokenSource cancellationTokenSource;

        public PairProgressFragment()
        {
            Title = Res.TitlePairProgress;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var layout = inflater.Inflate(Resource.Layout.pair_progress, container, false);
            var retryButton = layout.FindViewById<Button>(Resource.Id.retryButton);
            retryButton.Text = Res.ActionRetry;
            retryButton.Click += async (sender, args) =>
            {
                await DoPair();
            };
            return layout;
        }

        /// <summary>
        /// Runs each time the fragment starts, so a pairing cancelled by OnStop starts again when
        /// the fragment returns.
        /// </summary>
        public override async void OnStart()
        {
            base.OnStart();
            await DoPair();
        }

        public override void OnStop()
        {
            this.cancellationTokenSource?.Cancel();
            base.OnStop();
        }

        /// <summary>
        /// Back is blocked while pairing runs. On success it registers for push notifications and
        /// finishes the activity with Ok. On failure it shows the error and the retry button and
        /// allows back again.
        /// </summary>
        async System.Threading.Tasks.Task DoPair()
        {
            var progress = View.FindViewById<ProgressBar>(Resource.Id.progress);
            var progressLabel = View.FindViewById<TextView>(Resource.Id.progressLabel);
            var retryButton = View.FindViewById<Button>(Resource.Id.retryButton);
            // Both extras must be present; Guid.Parse throws on a missing or non-GUID value.
            var pairingData = new PairingData(Guid.Parse(Activity.Intent.GetStringExtra("UserGuid")), Activity.Intent.GetStringExtra("Domain"));
            this.AllowBack = false;
            progressLabel.Text = Res.PairingLabel;
            retryButton.Visibility = ViewStates.Invisible;
            progress.Visibility = ViewStates.Visible;
            bool paired;
            using (cancellationTokenSource = new CancellationTokenSource())
            {
                paired = await AppContext.Pair(pairingData, cancellationTokenSource.Token);
            }
            cancellationTokenSource = null;
            progress.Visibility = ViewStates.Invisible;
            if (paired)
            {
                CrossFirebasePushNotification.Current.RegisterForPushNotifications();
                Activity.SetResult(Result.Ok);
                Activity.Finish();
            }
            else
            {
                progressLabel.Text = Res.ErrorPairing;
                retryButton.Visibility = ViewStates.Visible;
                this.AllowBack = true;
            }
        }
    }

    /// <summary>
    /// QR scan step. It derives from BarcodeFragment, so it implements INavigationStep directly
    /// instead of extending NavigationStepFragment. Its Title setter does not refresh the action
    /// bar, and back is always allowed.
    /// </summary>
    public class PairScanCodeFragment : BarcodeFragment, INavigationStep
    {
        public PairScanCodeFragment()
        {
            Title = Res.TitlePairScanQR;
            Format = BarcodeFormat.QR_CODE;
        }

        public NavigationManager NavigationManager { get; set; }

        public string Title { get; set; }

        public string Subtitle => null;

        public bool AllowBack => true;

        public override Animation OnCreateAnimation(int transit, bool enter, int nextAnim)
        {
            return OSUtilities.LoadAnimationWithNoInteraction(this, nextAnim);
        }

        /// <summary>
        /// Sends the serialized mockup pairing data through the same result path a real scan uses,
        /// with the ASCII bytes of the JSON as the raw bytes.
        /// </summary>
        protected override bool OnSimulatedItem()
        {
            var data = Newtonsoft.Json.JsonConvert.SerializeObject(PairingData.MockupData);
            this.Scanner_Result(new ZXing.Result(data, System.Text.Encoding.ASCII.GetBytes(data), new ResultPoint[0], BarcodeFormat.QR_CODE));
            return true;
        }

        protected override bool OnResult(string text)
        {
            // Only text that PairingData.TryParse accepts is acted on: beep, store the domain and
            // user in the intent extras, and push the progress step. It returns false when the
            // text is not accepted.
            if (PairingData.TryParse(text, out PairingData data))
            {
                OSUtilities.Beep(this.Context, Resource.Raw.beep, null);
                Activity.Intent.PutExtra("Domain", data.Domain);
                Activity.Intent.PutExtra("UserGuid", data.UserGuid.ToString());
                this.NavigationManager.PushStep(new PairProgressFragment());
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Pop results are ignored.
        /// </summary>
        void INavigationStep.SetResult(int code, object result)
        {
        }
    }

    /// <summary>
    /// Unpairing flow that starts directly at the unpairing progress step.
    /// </summary>
    [Activity(ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class UnpairActivity : NavigationActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState, () =>
            {
                return new UnpairProgressFragment();
            });
        }
    }

    /// <summary>
    /// Unpairs on each start and on retry, reusing the pair_progress layout. Back stays blocked
    /// until a failure.
    /// </summary>
    public class UnpairProgressFragment : NavigationStepFragment
    {
        CancellationTokenSource cancellationTokenSource;

        public UnpairProgressFragment()
        {
            Title = Res.UnpairingTitle;
            AllowBack = false;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var layout = inflater.Inflate(Resource.Layout.pair_progress, container, false);
            var retryButton = layout.FindViewById<Button>(Resource.Id.retryButton);
            retryButton.Text = Res.ActionRetry;
            retryButton.Click += async (sender, args) =>
            {
                await DoUnpair();
            };
            return layout;
        }

        public override async void OnStart()
        {
            base.OnStart();
            await DoUnpair();
        }

        public override void OnStop()
        {
            this.cancellationTokenSource?.Cancel();
            base.OnStop();
        }

        async System.Threading.Tasks.Task DoUnpair()
        {
            var progress = View.FindViewById<ProgressBar>(Resource.Id.progress);
            var progressLabel = View.FindViewById<TextView>(Resource.Id.progressLabel);
            var retryButton = View.FindViewById<Button>(Resource.Id.retryButton);
            this.AllowBack = false;
            progressLabel.Text = Res.UnpairingLabel;
            retryButton.Visibility = ViewStates.Invisible;
            progress.Visibility = ViewStates.Visible;
            bool unpaired;
            using (cancellationTokenSource = new CancellationTokenSource())
            {
                unpaired = await AppContext.Unpair(cancellationTokenSource.Token);
            }
            cancellationTokenSource = null;
            progress.Visibility = ViewStates.Invisible;
            if (unpaired)
            {
                // After unpairing it pushes the same first pairing step PairActivity would choose,
                // so the user can pair again without leaving. Both choices disallow back.
                CrossFirebasePushNotification.Current.UnregisterForPushNotifications();
                NavigationManager.PushStep(!OSUtilities.HasCamera(this.Context) ? new PairLoginFragment() { AllowBack = false } : (NavigationStepFragment)new PairInstructionsFragment());
            }
            else
            {
                progressLabel.Text = Res.ErrorUnpairing;
                retryButton.Visibility = ViewStates.Visible;
                this.AllowBack = true;
            }
        }
    }

    /// <summary>
    /// ContextWrapper whose ApplicationContext is wrapped so that its window service swallows
    /// WindowManagerBadTokenException from AddView. A new wrapper is created on each access to
    /// ApplicationContext.
    /// </summary>
    class SafeToastContext : ContextWrapper
    {
        public SafeToastContext(Context context) : base(context)
        {
        }

        public override Context ApplicationContext
        {
            get
            {
                return new ApplicationContextWrapper(this.BaseContext.ApplicationContext);
            }
        }

        class ApplicationContextWrapper : ContextWrapper
        {
            public ApplicationContextWrapper(Context context) : base(context)
            {
            }

            public override Java.Lang.Object GetSystemService(string name)
            {
                if (WindowService.Equals(name))
                {
                    // Only the window service is wrapped; all other services pass through
                    // unchanged.
                    return new WindowManagerWrapper(this.BaseContext.GetSystemService(name).JavaCast<IWindowManager>());
                }
                return base.GetSystemService(name);
            }

            class WindowManagerWrapper : Java.Lang.Object, IWindowManager
            {
                IWindowManager manager;

                public WindowManagerWrapper(IWindowManager manager)
                {
                    this.manager = manager;
                }

                public Display DefaultDisplay => manager.DefaultDisplay;

                /// <summary>
                /// A bad-token failure is ignored, so the view is simply not added and no error
                /// surfaces. Every other call is forwarded as is.
                /// </summary>
                public void AddView(View view, ViewGroup.LayoutParams layoutParams)
                {
                    try
                    {
                        manager.AddView(view, layoutParams);
                    }
                    catch (WindowManagerBadTokenException)
                    {
                    }
                }

                public void RemoveViewImmediate(View view)
                {
                    manager.RemoveViewImmediate(view);
                }

                public void RemoveView(View view)
                {
                    manager.RemoveView(view);
                }

                public void UpdateViewLayout(View view, ViewGroup.LayoutParams layoutParams)
                {
                    manager.UpdateViewLayout(view, layoutParams);
                }
            }
        }
    }

    /// <summary>
    /// Activity for a single-field task, loaded by id. It requires exactly one field and, for
    /// barcode fields, hosts a SimpleBarcodeFragment titled with the task title and the field
    /// label.
    /// </summary>
    [Activity(ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class SimpleTaskActivity : NavigationActivity
    {
        int simpleTaskId;
        bool saveAndNew;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // On recreation the id comes from saved state, on a first start from the intent; a
            // missing intent extra gives 0.
            if (savedInstanceState != null)
            {
                simpleTaskId = savedInstanceState.GetInt("simpleTaskId");
            }
            else
            {
                simpleTaskId = Intent.GetIntExtra("simpleTaskId", 0);
            }
            var task = AppContext.GetTask(TaskState.Create, simpleTaskId);
            if (task != null)
            {
                // A missing task throws, and so does a task with zero fields or more than one.
                var field = task.Fields.Length == 1 ? task.Fields[0] : null;
                if (field != null)
                {
                    saveAndNew = task.SaveAndNew;
                    CreateFragment(savedInstanceState, task, field);
                }
                else throw new InvalidOperationException("No simple field");
            }
            else throw new InvalidOperationException("No simple task");
        }

        /// <summary>
        /// Only a Barcode field calls the navigation OnCreate with a first-step factory.
        /// </summary>
        protected void CreateFragment(Bundle savedInstanceState, Task task, TaskField field)
        {
            switch (field.Type)
            {
                case FieldType.Barcode:
                    OnCreate(savedInstanceState, () =>
                    {
                        return new SimpleBarcodeFragment { Title = task.Title, Subtitle = field.Label, Format = OSUtilities.GetBarcodeFormat((BarcodeField)field) };
                    });
                    break;
            }
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            // The base saves the steps first, then the task id is added to the same bundle.
            base.OnSaveInstanceState(outState);
            outState.PutInt("simpleTaskId", simpleTaskId);
        }

        /// <summary>
        /// Each call gets a task id from AppContext.CreateFromSticky for the template id and sets
        /// the value on that task's first field. An accepted value beeps and sends the task. The
        /// activity then finishes with Ok unless SaveAndNew is set, in which case it stays open for
        /// the next value. A rejected value shows the field's error message.
        /// </summary>
        public void SetResultValue(string value)
        {
            int taskId = AppContext.CreateFromSticky(simpleTaskId);
            var task = AppContext.GetTask(TaskState.Edit, taskId);
            var field = task.Fields[0];
            if (field.SetValue(value, CultureInfo.CurrentCulture, TimeZoneInfo.Local))
            {
                OSUtilities.Beep(this, Resource.Raw.beep);
                AppContext.SendTask(task);
                if (!saveAndNew)
                {
                    SetResult(Result.Ok);
                    Finish();
                }
            }
            else
            {
                OSUtilities.Alert(this, Res.ErrorGeneral, field.ErrorMessage);
            }
        }
    }
}
