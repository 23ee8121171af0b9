// The resources of Resources/ that Resource.designer.cs lacks; aapt-style ids (type byte: anim 01, attr 03, drawable 07, id 08, layout 0b, menu 0c, raw 0f, string 10, style 11, xml 12).
namespace LanlaNia.MobileApp.Droid
{
	public partial class Resource
	{
		/// <summary>
		/// Entries in each group count up by one from the first value, in the order listed;
		/// navigate_pop_exit = 0x7f010003 reads as package 7f, type 01 (anim), entry 3.
		/// </summary>
		public static class Animation
		{
			public const int
				navigate_enter = 0x7f010000,
				navigate_exit = 0x7f010001,
				navigate_pop_enter = 0x7f010002,
				navigate_pop_exit = 0x7f010003;
		}
		/// <summary>
		/// These eight attributes start at entry 0202 instead of 0000, running from
		/// MainIconColorAttr = 0x7f030202 to colorSecondary = 0x7f030209.
		/// </summary>
		public static class Attribute
		{
			public const int
				MainIconColorAttr = 0x7f030202,
				MenuIconColorAttr = 0x7f030203,
				colorControlHighlight = 0x7f030204,
				colorControlNormal = 0x7f030205,
				colorOnPrimary = 0x7f030206,
				colorOnSecondary = 0x7f030207,
				colorPrimary = 0x7f030208,
				colorSecondary = 0x7f030209;
		}
		/// <summary>
		/// The 27 drawables fill entries 0000 to 001a in ordinal name order, where an underscore
		/// sorts before any lowercase letter, so ic_unpair (0016) precedes icon_flash_off (0017).
		/// </summary>
		public static class Drawable
		{
			public const int
				abc_ic_menu_camera_white = 0x7f070000,
				arrow_gray = 0x7f070001,
				file = 0x7f070002,
				file_archive = 0x7f070003,
				file_excel = 0x7f070004,
				file_img = 0x7f070005,
				file_pdf = 0x7f070006,
				file_powerpoint = 0x7f070007,
				file_video = 0x7f070008,
				file_word = 0x7f070009,
				ic_alerts = 0x7f07000a,
				ic_attach = 0x7f07000b,
				ic_clear = 0x7f07000c,
				ic_delete_proto_24px = 0x7f07000d,
				ic_inbox = 0x7f07000e,
				ic_launcher = 0x7f07000f,
				ic_notification = 0x7f070010,
				ic_outbox = 0x7f070011,
				ic_photo = 0x7f070012,
				ic_scan = 0x7f070013,
				ic_send = 0x7f070014,
				ic_sent = 0x7f070015,
				ic_unpair = 0x7f070016,
				icon_flash_off = 0x7f070017,
				icon_flash_on = 0x7f070018,
				rounded_filled_bg_20dp = 0x7f070019,
				spinner_background = 0x7f07001a;
		}
		/// <summary>
		/// Ordinal order puts names that begin with a capital first: Banner through RefreshLayout
		/// take 0x7f080000 to 0x7f080005 and action_clear follows at 0x7f080006. The last, unit at
		/// 0x7f080040, makes 65 ids; buttonClear (000f) precedes button_accept (0010) because a
		/// capital C sorts before an underscore.
		/// </summary>
		public static class Id
		{
			public const int
				Banner = 0x7f080000,
				DeleteAll = 0x7f080001,
				MenuGroupCreate = 0x7f080002,
				MenuGroupTasks = 0x7f080003,
				RecyclerView = 0x7f080004,
				RefreshLayout = 0x7f080005,
				action_clear = 0x7f080006,
				action_done = 0x7f080007,
				action_search = 0x7f080008,
				alertBanner = 0x7f080009,
				alertButtonLayout = 0x7f08000a,
				alertError = 0x7f08000b,
				alertIcon = 0x7f08000c,
				alertText = 0x7f08000d,
				alertTime = 0x7f08000e,
				buttonClear = 0x7f08000f,
				button_accept = 0x7f080010,
				cell_data_datetime_date = 0x7f080011,
				cell_data_datetime_time = 0x7f080012,
				cell_data_file_clear_button = 0x7f080013,
				cell_data_file_icon = 0x7f080014,
				cell_data_file_loader = 0x7f080015,
				cell_data_file_name = 0x7f080016,
				cell_data_file_nav_button = 0x7f080017,
				cell_data_file_open = 0x7f080018,
				cell_detail_error = 0x7f080019,
				cell_detail_label = 0x7f08001a,
				detail_toolbar = 0x7f08001b,
				drawer_layout = 0x7f08001c,
				editText = 0x7f08001d,
				emailLayout = 0x7f08001e,
				emailText = 0x7f08001f,
				icon = 0x7f080020,
				instructionsText = 0x7f080021,
				itemToggleTorch = 0x7f080022,
				layout_content = 0x7f080023,
				left_side_fragment = 0x7f080024,
				loginButton = 0x7f080025,
				master_toolbar = 0x7f080026,
				menu_inbound = 0x7f080027,
				menu_incomplete = 0x7f080028,
				menu_outbound = 0x7f080029,
				menu_sticky_board = 0x7f08002a,
				menu_unpair = 0x7f08002b,
				navigationSpin = 0x7f08002c,
				navigation_view = 0x7f08002d,
				passwordLayout = 0x7f08002e,
				passwordText = 0x7f08002f,
				progress = 0x7f080030,
				progressLabel = 0x7f080031,
				retryButton = 0x7f080032,
				right_side_fragment = 0x7f080033,
				scanButton = 0x7f080034,
				scanQrButton = 0x7f080035,
				sendTaskActionButton = 0x7f080036,
				signButton = 0x7f080037,
				signature = 0x7f080038,
				subtitle = 0x7f080039,
				table = 0x7f08003a,
				tableAlerts = 0x7f08003b,
				text_status = 0x7f08003c,
				time = 0x7f08003d,
				title = 0x7f08003e,
				toolbar = 0x7f08003f,
				unit = 0x7f080040;
		}
		/// <summary>
		/// The same order holds for layouts: ActivityMain to TableViewWithBannerFragment take
		/// entries 0 to 8, then badge starts the lowercase names at 0x7f0b0009, ending with
		/// table_choice_item at 0x7f0b0016, 23 in all.
		/// </summary>
		public static class Layout
		{
			public const int
				ActivityMain = 0x7f0b0000,
				AlertTableCell = 0x7f0b0001,
				BarcodeEditLayout = 0x7f0b0002,
				BoxLayout = 0x7f0b0003,
				BoxListItem = 0x7f0b0004,
				Fragment_Detail = 0x7f0b0005,
				MainContentList = 0x7f0b0006,
				MainContentTasksDetail = 0x7f0b0007,
				TableViewWithBannerFragment = 0x7f0b0008,
				badge = 0x7f0b0009,
				cell_numeredit = 0x7f0b000a,
				cell_section_header = 0x7f0b000b,
				cell_signature = 0x7f0b000c,
				detail_data_cell_base = 0x7f0b000d,
				detail_data_cell_datetime = 0x7f0b000e,
				detail_data_cell_file = 0x7f0b000f,
				location_view = 0x7f0b0010,
				navigation = 0x7f0b0011,
				pair_instructions = 0x7f0b0012,
				pair_login = 0x7f0b0013,
				pair_progress = 0x7f0b0014,
				table_choice = 0x7f0b0015,
				table_choice_item = 0x7f0b0016;
		}
		/// <summary>
		/// Menus, type 0c: the capitalised DetailSubMenu and MenuSentItems take entries 0 and 1,
		/// and the lowercase drawer to signature_menu take 2 to 5.
		/// </summary>
		public static class Menu
		{
			public const int
				DetailSubMenu = 0x7f0c0000,
				MenuSentItems = 0x7f0c0001,
				drawer = 0x7f0c0002,
				scanner = 0x7f0c0003,
				select_menu = 0x7f0c0004,
				signature_menu = 0x7f0c0005;
		}
		/// <summary>
		/// Raw files, type 0f: beep, scan and special_drop hold entries 0, 1 and 2.
		/// </summary>
		public static class Raw
		{
			public const int
				beep = 0x7f0f0000,
				scan = 0x7f0f0001,
				special_drop = 0x7f0f0002;
		}
		/// <summary>
		/// Strings, type 10: app_domain (0x7f100001) sorts ahead of appname (0x7f100002) because an
		/// underscore comes before a lowercase n.
		/// </summary>
		public static class String
		{
			public const int
				accept = 0x7f100000,
				app_domain = 0x7f100001,
				appname = 0x7f100002,
				cameraTitle = 0x7f100003,
				contentAuthority = 0x7f100004,
				drawer_close = 0x7f100005,
				drawer_open = 0x7f100006,
				hint_email = 0x7f100007,
				hint_password = 0x7f100008;
		}
		/// <summary>
		/// Styles, type 11: AppTheme at 0x7f110000 is followed by its two variants and then the two
		/// TextAppearance_AppCompat names at 0003 and 0004.
		/// </summary>
		public static class Style
		{
			public const int
				AppTheme = 0x7f110000,
				AppTheme_Splash = 0x7f110001,
				AppTheme_Translucent = 0x7f110002,
				TextAppearance_AppCompat_Caption = 0x7f110003,
				TextAppearance_AppCompat_Small = 0x7f110004;
		}
		public partial class Styleable
		{
			/// <summary>
			/// These arrays are declared with no initializer, so each holds null until assigned;
			/// unlike the constant groups, Styleable is a partial class that is not static.
			/// </summary>
			public static int[]
				ActionBar, ActionBarLayout, ActionMenuItemView, ActionMenuView, ActionMode, ActivityChooserView,
				AlertDialog, AnimatedStateListDrawableCompat, AnimatedStateListDrawableItem,
				AnimatedStateListDrawableTransition, AppBarLayout, AppBarLayoutStates, AppBarLayout_Layout,
				AppCompatImageView, AppCompatSeekBar, AppCompatTextHelper, AppCompatTextView, AppCompatTheme,
				BottomAppBar, BottomNavigationView, BottomSheetBehavior_Layout, ButtonBarLayout, CardView, Chip,
				ChipGroup, CollapsingToolbarLayout, CollapsingToolbarLayout_Layout, ColorStateListItem,
				CompoundButton, CoordinatorLayout, CoordinatorLayout_Layout, DesignTheme, DrawerArrowToggle,
				FloatingActionButton, FloatingActionButton_Behavior_Layout, FlowLayout, FontFamily, FontFamilyFont,
				ForegroundLinearLayout, Fragment, FragmentContainerView, GradientColor, GradientColorItem,
				LinearLayoutCompat, LinearLayoutCompat_Layout, ListPopupWindow, LoadingImageView, MaterialButton,
				MaterialCardView, MaterialComponentsTheme, MenuGroup, MenuItem, MenuView, NavigationView,
				PopupWindow, PopupWindowBackgroundState, RecycleListView, RecyclerView, ScrimInsetsFrameLayout,
				ScrollingViewBehavior_Layout, SearchView, SignaturePadView, SignInButton, Snackbar, SnackbarLayout,
				Spinner, StateListDrawable, StateListDrawableItem, SwitchCompat, TabItem, TabLayout,
				TextAppearance, TextInputLayout, ThemeEnforcement, Toolbar, View, ViewBackgroundHelper,
				ViewStubCompat;
		}
	}
}
