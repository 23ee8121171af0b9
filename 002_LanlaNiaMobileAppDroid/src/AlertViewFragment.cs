/*
 * Shows the app's alerts in a swipe-to-refresh list, with a banner above it for a pending app
 * update or a lost internet connection. OnResume subscribes to connectivity and AppContext events,
 * and OnPause drops them again. Each event is marshalled onto the UI thread, where it refreshes
 * the banner and status toast or reloads the list. A reload builds Alert objects and renders their
 * markup on a background task, then swaps the list in on the UI thread unless a newer reload or
 * OnPause has cancelled it. Each nested cell shows one alert and its reply buttons, and a press is
 * passed back to the fragment, which records it and starts a sync; BackgroundTints supplies the
 * state-dependent button colours.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.AppCompat.Content.Res;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.Graphics;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.Core.View;
using AndroidX.RecyclerView.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using WebView = Android.Webkit.WebView;

namespace LanlaNia.MobileApp.Droid
{
    using Task = System.Threading.Tasks.Task;
    /// <summary>
    /// A table fragment that is also a navigation step and the pull-to-refresh listener for its own
    /// layout.
    /// </summary>
    public class AlertViewFragment : TableViewFragment, INavigationStep, SwipeRefreshLayout.IOnRefreshListener
    {
        public AlertViewFragment()
        {
            // This goes through the private setter, but NavigationManager is not yet assigned
            // here, so no UI update is triggered.
            Title = Properties.Res.TitleAlerts;
            HasOptionsMenu = false;
        }
        public bool AllowBack => false;

        public NavigationManager NavigationManager { get; set; }
        /// <summary>
        /// The setter calls NavigationManager.UpdateUI only when the value actually changes, and
        /// does nothing if no manager is attached.
        /// </summary>
        public string Title
        {
            get => title;
            private set
            {
                if (title != value)
                {
                    title = value;
                    NavigationManager?.UpdateUI();
                }
            }
        }
        string INavigationStep.Subtitle => null;
        bool INavigationStep.AllowBack => false;
        void INavigationStep.SetResult(int code, object result) { }

        /// <summary>
        /// Stable ids come from GetItemId (the alert's Id), so the table can match cells to alerts
        /// across ReloadTable calls.
        /// </summary>
        public override bool HasStableIds => true;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // The banner and the refresher are kept in fields because UpdateAppContextState and
            // ReloadDataAsync update them long after this returns.
            var layout = (ViewGroup)inflater.Inflate(Resource.Layout.TableViewWithBannerFragment, container, false);
            bannerView = layout.FindViewById<TextView>(Resource.Id.alertBanner);
            refresher = layout.FindViewById<SwipeRefreshLayout>(Resource.Id.tableAlerts);
            refresher.SetOnRefreshListener(this);
            SetTableView(layout.FindViewById<RecyclerView>(Resource.Id.table), savedInstanceState, false);
            return layout;
        }

        public override void OnDestroyView()
        {
            // These are cleared so that later UI-thread callbacks can see that the view is gone:
            // UpdateAppContextState returns early and the reload's finally block skips the
            // refresher.
            bannerView = null;
            refresher = null;
            base.OnDestroyView();
        }

        /// <summary>
        /// Only called for rows below GetNumberOfRows, which reports 0 while alertList is still
        /// null.
        /// </summary>
        public override long GetItemId(int position) => alertList[position].Id;

        /// <summary>
        /// Before the first reload has finished, alertList is null and the table shows no rows.
        /// </summary>
        protected override int GetNumberOfRows() => alertList?.Count ?? 0;

        protected override TableCell CreateCellAt(ViewGroup parent, int viewType) => new AlertTableCell(parent);

        protected override void PrepareCellAt(int row, TableCell cellBase)
        {
            var cell = (AlertTableCell)cellBase;
            var alert = alertList[row];
            // The fragment's handler is handed to every cell; AlertTableCell.Unbind drops it again
            // when the cell is unbound.
            cell.SetAlert(alert, OnAlertButtonClicked);
        }

        private void OnAlertButtonClicked(int alertId, int buttonId)
        {
            // The chosen button is recorded through AppContext first, so the immediate sync that
            // follows can pick it up.
            AppContext.SetAlertButton(alertId, buttonId);
            BackgroundSync.StartSyncNow(true, false, false);
        }

        /// <summary>
        /// Glyph code used for the alert icon when an alert has IconId 0.
        /// </summary>
        const int WarningIconId = 0xF0F3;
        private string title;
        /// <summary>
        /// Source for the reload in flight, or null. Each new reload cancels the previous one,
        /// OnPause cancels it, and ReloadDataAsync clears it when it ends.
        /// </summary>
        CancellationTokenSource loadDataCancellationTokenSource = null;

        private TextView bannerView;
        private List<Alert> alertList = null;

        private SwipeRefreshLayout refresher;
        /// <summary>
        /// At most one status toast is held; it is cancelled before a replacement is made and in
        /// OnPause.
        /// </summary>
        private Toast toast;

        void SwipeRefreshLayout.IOnRefreshListener.OnRefresh()
        {
            // Pull-to-refresh starts an immediate sync with a different flag set than a button
            // press does; the spinner is stopped later in UpdateAppContextState once the state
            // returns to Idle.
            BackgroundSync.StartSyncNow(false, true, false);
        }

        public override async void OnResume()
        {
            base.OnResume();
            // The banner and toast are brought up to date right away instead of waiting for the
            // next state or connectivity event.
            UpdateAppContextState();

            Xamarin.Essentials.Connectivity.ConnectivityChanged += Connectivity_Changed;
            AppContext.OnNewAlerts += AppContext_OnNewAlerts;
            AppContext.OnStateChanged += AppContext_StateChanged;
            AppContext.OnUpdateAvailable += AppContext_OnUpdateAvailable;

            // The subscriptions above are active before the reload starts, so new alerts that
            // arrive while it runs trigger another reload rather than being missed.
            await ReloadDataAsync();
        }

        public override void OnPause()
        {
            // Cancelling makes any pending reload throw at its cancellation check, so a result
            // that arrives after the pause is dropped instead of written to the table.
            loadDataCancellationTokenSource?.Cancel();

            // Removed in the reverse order of OnResume, so no handler can touch Activity or the
            // views while the fragment is paused.
            AppContext.OnUpdateAvailable -= AppContext_OnUpdateAvailable;
            AppContext.OnStateChanged -= AppContext_StateChanged;
            AppContext.OnNewAlerts -= AppContext_OnNewAlerts;
            Xamarin.Essentials.Connectivity.ConnectivityChanged -= Connectivity_Changed;
            if (toast != null)
            {
                toast.Cancel();
                toast = null;
            }

            base.OnPause();
        }

        public void AppContext_OnNewAlerts()
        {
            // The event can be raised off the UI thread, so the reload is posted to the UI thread,
            // where it also touches the refresher and the table.
            Activity.RunOnUiThread(async () => await ReloadDataAsync());
        }

        void AppContext_StateChanged(AppContextState state)
        {
            Activity.RunOnUiThread(UpdateAppContextState);
        }

        private void Connectivity_Changed(object _sender, EventArgs _args)
        {
            Activity.RunOnUiThread(UpdateAppContextState);
        }

        private void AppContext_OnUpdateAvailable()
        {
            Activity.RunOnUiThread(UpdateAppContextState);
        }

        /// <summary>
        /// Rebuilds the banner, the refresh control and the status toast from the current
        /// connectivity and AppContext state; it runs on the UI thread and does nothing once the
        /// view has been destroyed.
        /// </summary>
        private void UpdateAppContextState()
        {
            if (refresher == null)
            {
                return;
            }

            string toastText = null;
            if (Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet)
            {
                refresher.Enabled = true;
                if (AppContext.UpdateURL != null)
                {
                    bannerView.SetBackgroundColor(Color.ForestGreen);
                    bannerView.Text = Properties.Res.NeedUpdate;
                    bannerView.Visibility = ViewStates.Visible;
                    // Removing before adding keeps exactly one OpenStore subscription, however
                    // often this runs while an update is pending.
                    bannerView.Click -= OpenStore;
                    bannerView.Click += OpenStore;
                }
                else
                {
                    bannerView.Visibility = ViewStates.Gone;
                }
                // States not listed here leave toastText null, so the old toast is cancelled below
                // and no new one is shown.
                switch (AppContext.State)
                {
                    case AppContextState.NotPaired:
                        // Pairing starts when the device is not yet paired.
                        Activity.StartActivityForResult(typeof(PairActivity), MainActivity.PAIR_UNPAIR_REQUEST);
                        break;
                    case AppContextState.Idle:
                        refresher.Refreshing = false;
                        // If LastRefresh equals TaskList.NoLastUpdate, the toast asks for a
                        // refresh; otherwise it shows the last refresh time formatted by
                        // Utilities.FormatUtcDate.
                        toastText = AppContext.LastRefresh == TaskList.NoLastUpdate ? Properties.Res.StatusNeedsRefresh : string.Format(Properties.Res.StatusLastUpdated, Utilities.FormatUtcDate(AppContext.LastRefresh, true));
                        break;
                    case AppContextState.Downloading:
                        toastText = Properties.Res.StatusDownloading;
                        break;
                    case AppContextState.Uploading:
                    case AppContextState.SendingLogs:
                        toastText = Properties.Res.StatusSending;
                        break;
                }

                // Cancelled on every call, even when no new text follows, so an outdated status
                // message never stays on screen.
                if (toast != null)
                {
                    toast.Cancel();
                    toast = null;
                }
                if (toastText != null)
                {
                    toast = Toast.MakeText(new SafeToastContext(Activity), toastText, ToastLength.Short);
                    toast.SetGravity(GravityFlags.Center | GravityFlags.Bottom, 0, 0);
                    // Showing is posted as a Handler message and so happens after this method
                    // returns; the null check covers a toast that OnPause has already cancelled
                    // and cleared by then.
                    new Handler(msg => toast?.Show()).SendEmptyMessage(0);
                }
            }
            else
            {
                // With no connection the banner can no longer open the store, and pull-to-refresh
                // is stopped and disabled until connectivity returns.
                bannerView.Click -= OpenStore;
                bannerView.SetBackgroundColor(Color.Red);
                bannerView.Text = Properties.Res.ErrorNoInternet;
                bannerView.Visibility = ViewStates.Visible;
                refresher.Refreshing = false;
                refresher.Enabled = false;
            }
        }

        private void OpenStore(object sender, EventArgs e)
        {
            OSUtilities.OpenStore(this);
        }

        private async Task ReloadDataAsync()
        {
            // Cancelling the previous source makes that reload throw at its cancellation check and
            // discard its result, so an older list never overwrites a newer one.
            loadDataCancellationTokenSource?.Cancel();

            refresher.Refreshing = true;
            // The local copy lets this call tell later whether the field still holds its own
            // source or a newer one.
            var cancellationTokenSource = loadDataCancellationTokenSource = new CancellationTokenSource();
            try
            {
                // The source is disposed when this block exits, whether the load finished or
                // threw.
                using (cancellationTokenSource)
                {
                    // The token only keeps the task from starting if it is already cancelled; a
                    // task that has started runs to the end, and the check below drops its result.
                    var alerts = await Task.Factory.StartNew(() =>  // We need to setup the UI from the main thread. Launch a background thread to do the database work and then setup UI back in the calling thread.
                    AppContext.GetAlertList(0, 0).ConvertAll<Alert>(r =>
                    {
                        var a = Alert.FromAlertRecord(r);
                        string text = a.GetMarkupString();
                        // Markup is rendered into a spanned string here, off the UI thread, so
                        // binding a cell only assigns the finished text.
                        var renderedString = SpannableStringMarkupRenderer.Render(text);
                        a.FormattedString = renderedString;
                        return a;
                    }), cancellationTokenSource.Token);
                    // A reload cancelled by a newer one or by OnPause drops its result.
                    cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    alertList = alerts;
                }
                // The field is cleared on success and on error, so the next reload or OnPause
                // finds no stale source; a newer reload keeps its own.
                this.loadDataCancellationTokenSource = null;

                // Runs back on the UI thread after the await, so the table reads the new
                // alertList.
                ReloadTable();
            }
            catch (Exception e)
            {
                // A cancelled reload lands here too and is passed to LogError; the field is only
                // cleared if no newer reload has replaced it.
                if (this.loadDataCancellationTokenSource == cancellationTokenSource)
                    this.loadDataCancellationTokenSource = null;
                AppContext.LogError(e);
            }
            finally
            {
                // The view may have been destroyed during the await, in which case OnDestroyView
                // has already set refresher to null.
                if (refresher != null)
                {
                    refresher.Refreshing = false;
                }
            }
        }

        /// <summary>
        /// A table cell for one alert: its rendered text, creation time, icon, optional error text
        /// and a bar that holds either reply buttons or the chosen reply.
        /// </summary>
        private class AlertTableCell : TableCell
        {
            private Action<int, int> OnAlertButtonClicked;
            /// <summary>
            /// Shared by all cells and loaded from the app's icon font asset by the first cell
            /// built; it is used for the glyph in front of button and reply text.
            /// </summary>
            private static Typeface iconTypeFace;

            private TextView timeView;
            private ImageView iconView;
            private TextView textView;
            private TextView errorView;
            private ButtonBarLayout buttonBar;

            /// <summary>
            /// Private so that cells are only built through the public constructor, which inflates
            /// the cell layout.
            /// </summary>
            private AlertTableCell(View view) : base(view)
            {
                if (iconTypeFace == null)
                    iconTypeFace = Typeface.CreateFromAsset(view.Context.Assets, "fa-solid-900.ttf");

                iconView = ItemView.FindViewById<ImageView>(Resource.Id.alertIcon);
                textView = view.FindViewById<TextView>(Resource.Id.alertText);
                // Without a movement method, links in the rendered alert text would not respond to
                // taps.
                textView.MovementMethod = LinkMovementMethod.Instance;
                timeView = ItemView.FindViewById<TextView>(Resource.Id.alertTime);
                errorView = ItemView.FindViewById<TextView>(Resource.Id.alertError);
                buttonBar = ItemView.FindViewById<ButtonBarLayout>(Resource.Id.alertButtonLayout);
            }

            public AlertTableCell(ViewGroup parent) : this(FromResource(parent, Resource.Layout.AlertTableCell))
            {
            }

            /// <summary>
            /// Binds a possibly recycled cell to an alert, so every view the previous alert changed
            /// is reset here, and the click callback is replaced.
            /// </summary>
            public void SetAlert(Alert alert, Action<int, int> onButtonClicked)
            {
                AlertId = alert.Id;
                OnAlertButtonClicked = onButtonClicked;

                // FormattedString was set by the renderer during ReloadDataAsync.
                textView.TextFormatted = (SpannedString)alert.FormattedString;
                timeView.Text = Utilities.FormatUtcDate(alert.Created, false);
                // Only the first UTF-16 unit of the icon's code point is used. The colour is
                // parsed from the alert's colour string when one is present and is black
                // otherwise; with IconId 0 the WarningIconId glyph is drawn.
                iconView.SetImageDrawable(new IconDrawable(iconView.Context, alert.IconId != 0 ? char.ConvertFromUtf32(alert.IconId)[0] : (char)WarningIconId).SizeDp(36).Color(!string.IsNullOrEmpty(alert.Color) ? OSUtilities.ToUIColor(new RGBColor(alert.Color)) : Color.Black));

                if (!string.IsNullOrEmpty(alert.Error))
                {
                    errorView.Text = alert.Error;
                    errorView.Visibility = ViewStates.Visible;
                }
                else
                {
                    // Cleared explicitly because a recycled cell may still show the previous
                    // alert's error.
                    errorView.Text = "";
                    errorView.Visibility = ViewStates.Gone;
                }

                // Recycled cells keep the buttons of the previous alert, so the bar is emptied
                // before it is refilled.
                buttonBar.RemoveAllViews();
                buttonBar.Visibility = (!alert.IsReplacedByLaterInstance && alert.Buttons.Count > 0 ? ViewStates.Visible : ViewStates.Gone);
                // While no button has been chosen (ButtonId 0), every button becomes a live
                // button; once one is chosen, only that button is shown, as a reply bubble. For
                // example, with buttons 1, 2 and 3 and ButtonId 2, only a reply for button 2
                // appears.
                if (!alert.IsReplacedByLaterInstance)
                    foreach (var button in alert.Buttons)
                        if (alert.ButtonId == 0)
                        {
                            var buttonView = new AppCompatButton(buttonBar.Context)
                            {
                                Enabled = (alert.ButtonId == 0),
                                LayoutParameters = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent) { LeftMargin = 8 }
                            };
                            // Starts as the button's default text colours and is replaced by
                            // colours that contrast with the background; the same list tints the
                            // icon below.
                            var buttonTextColors = buttonView.TextColors;

                            if (alert.ButtonId == 0)
                            {
                                // Without a colour on the button, the theme's colorPrimary is used
                                // as the background.
                                int backgroundColor = string.IsNullOrEmpty(button.Color) ? BackgroundTints.GetThemeAttrColor(buttonView.Context, Resource.Attribute.colorPrimary) : (int)OSUtilities.ToUIColor(new RGBColor(button.Color));
                                var buttonBackgroundColors = BackgroundTints.BackgroundTintForColoredButton(buttonView.Context, backgroundColor);
                                buttonTextColors = BackgroundTints.TextColorForColoredButton(buttonView.Context, backgroundColor);

                                ViewCompat.SetBackgroundTintList(buttonView, buttonBackgroundColors);
                                buttonView.SetTextColor(buttonTextColors);
                                buttonView.Click += CreateClickHandler(buttonBar.Context, button);
                            }

                            // There are two icon paths: a tinted compound drawable placed next to
                            // the text, or the glyph written into the text itself with the icon
                            // typeface.
                            if (button.IconId != 0)
                                if (useIconCompatRender)
                                {
                                    // Mutate gives the wrapped drawable its own state, so the tint
                                    // set below affects only this button. The glyph is sized to
                                    // the button's text size.
                                    var iconDrawable =
                                        DrawableCompat.Wrap(new FontIconDrawable(buttonView.Context, char.ConvertFromUtf32(button.IconId)[0]).SizePx((int)buttonView.TextSize)).Mutate();

                                    // SrcIn keeps the glyph's shape and takes its colour from the
                                    // same state list as the text, so the icon dims with the text
                                    // when disabled.
                                    DrawableCompat.SetTintList(iconDrawable, buttonTextColors);
                                    DrawableCompat.SetTintMode(iconDrawable, PorterDuff.Mode.SrcIn);
                                    
                                    buttonView.SetCompoundDrawablesWithIntrinsicBounds(iconDrawable, null, null, null);
                                    buttonView.CompoundDrawablePadding = 8;
                                    buttonView.Text = button.Text;
                                }
                                else
                                {
                                    // The glyph is the first character, followed by a space; both
                                    // spans cover only index 0, so the label keeps the button's
                                    // font.
                                    var spanText = new SpannableStringBuilder($"{(char)button.IconId} {button.Text}");
                                    spanText.SetSpan(new StyleSpan(TypefaceStyle.Normal), 0, 1, SpanTypes.ExclusiveExclusive);
                                    spanText.SetSpan(new CustomTypefaceSpan(iconTypeFace), 0, 1, SpanTypes.ExclusiveExclusive);
                                    buttonView.TextFormatted = spanText;
                                }
                            else
                            {
                                buttonView.Text = button.Text;
                            }

                            buttonBar.AddView(buttonView);
                        }
                        else if (button.Id == alert.ButtonId)
                        {
                            buttonBar.AddView(CreateReply(button));
                        }
            }

            /// <summary>
            /// Builds the read-only bubble that stands for a chosen button: the glyph plus its text
            /// on a rounded background tinted with colorSecondary.
            /// </summary>
            private AppCompatTextView CreateReply(AlertButton button)
            {
                var spanText = new SpannableStringBuilder($"{(char)button.IconId} {button.Text}");
                spanText.SetSpan(new StyleSpan(TypefaceStyle.Normal), 0, 1, SpanTypes.ExclusiveExclusive);
                spanText.SetSpan(new CustomTypefaceSpan(iconTypeFace), 0, 1, SpanTypes.ExclusiveExclusive);

                // 16dp converted to pixels; the top margin and the vertical padding use half of
                // it.
                int padding = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 16, buttonBar.Context.Resources.DisplayMetrics);
                var replyView = new AppCompatTextView(buttonBar.Context)
                {
                    LayoutParameters = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent) { TopMargin = padding / 2 },
                };
                replyView.SetPadding(padding, padding / 2, padding, padding / 2);
                replyView.Background = AppCompatResources.GetDrawable(replyView.Context, Resource.Drawable.rounded_filled_bg_20dp);
#pragma warning disable CS0618 // Type or member is obsolete
                ViewCompat.SetBackgroundTintList(replyView, ColorStateList.ValueOf(new Color(BackgroundTints.GetThemeAttrColor(replyView.Context, Resource.Attribute.colorSecondary))));
#pragma warning restore CS0618 // Type or member is obsolete
				// colorOnSecondary is used for the text so that it stays readable on the
				// colorSecondary background set above.
				replyView.SetTextColor(ColorStateList.ValueOf(new Color(BackgroundTints.GetThemeAttrColor(replyView.Context, Resource.Attribute.colorOnSecondary))));
                replyView.TextFormatted = spanText;
                return replyView;
            }

            /// <summary>
            /// Dropping the callback keeps an unbound cell from reporting presses to the fragment.
            /// </summary>
            public override void Unbind()
            {
                OnAlertButtonClicked = null;
            }

            /// <summary>
            /// Set by SetAlert and passed with the button id to the fragment's callback.
            /// </summary>
            public int AlertId
            {
                get;
                set;
            }

            /// <summary>
            /// The bar shows the reply at once and any old error is hidden, before the fragment
            /// records the choice and starts a sync.
            /// </summary>
            private void OnButtonClicked(AlertButton button)
            {
                errorView.Text = "";
                errorView.Visibility = ViewStates.Gone;
                buttonBar.RemoveAllViews();
                buttonBar.AddView(CreateReply(button));

                OnAlertButtonClicked?.Invoke(AlertId, button.Id);
            }

            /// <summary>
            /// The confirmation text is read when the handler is created. With a non-empty text,
            /// OnButtonClicked runs only from the callback given to OSUtilities.Confirm; otherwise
            /// it runs right away.
            /// </summary>
            private EventHandler CreateClickHandler(Context context, AlertButton button)
            {
                var confirmation = button.Confirmation;
                return new EventHandler((sender, e) =>
                                        {
                                            if (!string.IsNullOrEmpty(confirmation))
                                            {
                                                OSUtilities.Confirm(context, "", confirmation, null, () =>
                                                {
                                                    OnButtonClicked(button);
                                                });
                                            }
                                            else
                                                OnButtonClicked(button);
                                        });
            }

            // Have to use a custom FontIconDrawable for Android <= 7 which does not handle compound (start/end/top/bottom) icon fonts correctly
            private static readonly bool useIconCompatRender = Build.VERSION.SdkInt < BuildVersionCodes.O;
        }

        /// <summary>
        /// Builds colour state lists for buttons with a custom background: one colour for disabled,
        /// and before Lollipop also pressed and focused colours.
        /// </summary>
        public static class BackgroundTints
        {
            /// <summary>
            /// A ColorStateList uses the first state set that matches, so the empty set matches
            /// every state and must come last. Before Lollipop there are 4 entries (disabled,
            /// pressed, focused, default); after, 2 (disabled, default).
            /// </summary>
            public static ColorStateList BackgroundTintForColoredButton(Context context, int backgroundColor)
            {
                var stateNumber = PreLollipop ? 4 : 2;
                var states = new int[stateNumber][];
                var stateColors = new int[stateNumber];

                int i = 0;
                states[i] = DISABLED_STATE_SET;
                stateColors[i++] = GetDisabledButtonBackgroundColor(context);

                if (PreLollipop)
                {
                    // Before Lollipop, pressed and focused share one colour: the theme highlight
                    // laid over the background.
                    var highlightedBackgroundColor = GetHighlightedBackgroundColor(context, backgroundColor);
                    states[i] = PRESSED_STATE_SET;
                    stateColors[i++] = highlightedBackgroundColor;
                    states[i] = FOCUSED_STATE_SET;
                    stateColors[i++] = highlightedBackgroundColor;
                }

                states[i] = EMPTY_STATE_SET;
                stateColors[i] = backgroundColor;

                return new ColorStateList(states, stateColors);
            }

            /// <summary>
            /// The enabled text colour is the contrast colour of the background, so a light
            /// background gets dark text and the reverse; disabled text is derived from the theme
            /// instead.
            /// </summary>
            public static ColorStateList TextColorForColoredButton(Context context, int backgroundColor)
            {
                var backgroundRGBColor = new Color(backgroundColor);
                var textRGBColor = new RGBColor(backgroundRGBColor.R, backgroundRGBColor.G, backgroundRGBColor.B).ContrastColor();
                var textColor = OSUtilities.ToUIColor(textRGBColor);

                var stateNumber = PreLollipop ? 4 : 2;
                var states = new int[stateNumber][];
                var stateColors = new int[stateNumber];

                int i = 0;
                states[i] = DISABLED_STATE_SET;
                stateColors[i++] = GetDisabledButtonTextColor(context);

                if (PreLollipop)
                {
                    states[i] = PRESSED_STATE_SET;
                    stateColors[i++] = (int)textColor;
                    states[i] = FOCUSED_STATE_SET;
                    stateColors[i++] = (int)textColor;
                }

                states[i] = EMPTY_STATE_SET;
                stateColors[i] = textColor.ToArgb();

                return new ColorStateList(states, stateColors);
            }

            /// <summary>
            /// The theme's disabled alpha scales colorOnPrimary's alpha, doubled before Lollipop
            /// and capped at 1.0. With a disabled alpha of 0.5 and an opaque colour this gives 128
            /// after Lollipop (127.5 rounds to even) and 255 before it.
            /// </summary>
            private static int GetDisabledButtonTextColor(Context context)
            {
                var value = new TypedValue();
                context.Theme.ResolveAttribute(Android.Resource.Attribute.DisabledAlpha, value, true);
                float disabledAlpha = Math.Min(value.Float * (PreLollipop ? 2 : 1), 1.0f);

                var textColor = GetThemeAttrColor(context, Resource.Attribute.colorOnPrimary);
                var textAlpha = new Color(textColor).A;

                return ColorUtils.SetAlphaComponent(textColor, (int)Math.Round(textAlpha * disabledAlpha));
            }

            /// <summary>
            /// Same alpha rule as the disabled text colour, applied to colorPrimary.
            /// </summary>
            private static int GetDisabledButtonBackgroundColor(Context context)
            {
                var value = new TypedValue();
                context.Theme.ResolveAttribute(Android.Resource.Attribute.DisabledAlpha, value, true);
                float disabledAlpha = Math.Min(value.Float * (PreLollipop ? 2 : 1), 1.0f);

                var backgroundColor = GetThemeAttrColor(context, Resource.Attribute.colorPrimary);
                var alpha = new Color(backgroundColor).A;

                return ColorUtils.SetAlphaComponent(backgroundColor, (int)Math.Round(alpha * disabledAlpha));
            }

            private static int GetHighlightedBackgroundColor(Context context, int backgroundColor)
            {
                var highlightColor = GetThemeAttrColor(context, Resource.Attribute.colorControlHighlight);
                // The highlight is laid over the button colour, so a translucent highlight shades
                // it instead of replacing it.
                return ColorUtils.CompositeColors(highlightColor, backgroundColor);
            }

            /// <summary>
            /// Resolves one colour attribute from the context's theme; if the attribute cannot be
            /// resolved, 0 (fully transparent) is returned.
            /// </summary>
            public static int GetThemeAttrColor(Context context, int attr)
            {
                using (TypedArray typedArray = context.ObtainStyledAttributes(null, new int[] { attr }))
                {
                    return typedArray.GetColor(0, 0);
                }
            }

            static readonly bool PreLollipop = Build.VERSION.SdkInt < BuildVersionCodes.Lollipop;
            /// <summary>
            /// A negative attribute id matches when that state is absent, so this set means "not
            /// enabled".
            /// </summary>
            static readonly int[] DISABLED_STATE_SET = { -Android.Resource.Attribute.StateEnabled };
            static readonly int[] PRESSED_STATE_SET = { Android.Resource.Attribute.StatePressed };
            static readonly int[] FOCUSED_STATE_SET = { Android.Resource.Attribute.StateFocused };
            /// <summary>
            /// Matches every state; used as the fallback entry at the end of each list.
            /// </summary>
            static readonly int[] EMPTY_STATE_SET = new int[0];
        }
    }
}
