using Xamarin.CommunityToolkit.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BioIntercom.Resources;

namespace BioIntercom.Pages
{
    public partial class UserDetailsPage : ContentPage
    {
        private Frame TopBar;
        private ImageButton SaveButton;
        private Entry CodeEntry;
        private Label UserUnlockByPhoneText;
        private Label UserUnlockByPhoneStatus;
        private Frame UnlockByPhoneString;
        private Button AddPhoneButton;
        private Button RemovePhoneButton;
        private Button ChangePhoneNameButton;
        private StackLayout UnlockByPhoneButtons;
        private Switch Relay1;
        private Switch Relay2;

        // Builds the page layout
        private void InitializeComponent()
        {
            var darkColor = Color.FromHex("#404447");
            var redColor = Color.FromHex("#BC2424");
            var greenColor = Color.FromHex("#22941F");
            var switchColor = Color.FromHex("#0F5B99");

            Resources = new ResourceDictionary
            {
                { "InvertedBoolConverter", new InvertedBoolConverter() }
            };

            NavigationPage.SetHasNavigationBar(this, false);

            #region Top bar

            var titleLabel = new Label
            {
                Text = AppResources.UserDetailsPageTitle,
                FontFamily = "Poppins",
                FontSize = 30,
                Padding = new Thickness(0, 5, 0, 0),
                TextColor = darkColor,
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            // Back button top right
            var backButton = new ImageButton
            {
                Margin = new Thickness(0),
                HorizontalOptions = LayoutOptions.EndAndExpand,
                WidthRequest = 25,
                CornerRadius = 25,
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Center,
                Source = new FontImageSource
                {
                    FontFamily = "Icons",
                    Glyph = (string)Application.Current.Resources["BackIcon"],
                    Color = darkColor
                }
            };
            backButton.Clicked += BackButton_Clicked;

            var header = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { titleLabel, backButton }
            };

            // Delete user action
            var deleteIcon = new ImageButton
            {
                WidthRequest = 30,
                CornerRadius = 25,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Padding = new Thickness(5),
                BackgroundColor = Color.Transparent,
                Source = new FontImageSource
                {
                    FontFamily = "Icons",
                    Color = Color.White,
                    Glyph = (string)Application.Current.Resources["TrashIcon"]
                }
            };
            deleteIcon.Clicked += Delete_User;

            var deleteLabel = new Label
            {
                Text = AppResources.UserDelete,
                FontFamily = "PoppinsRegular",
                FontSize = 17,
                TextColor = Color.White,
                VerticalOptions = LayoutOptions.Center
            };

            var deleteFrame = new Frame
            {
                CornerRadius = 10,
                Margin = new Thickness(0),
                Padding = new Thickness(10),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = redColor,
                HasShadow = false,
                Content = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children = { deleteIcon, deleteLabel }
                }
            };
            var deleteTap = new TapGestureRecognizer();
            deleteTap.Tapped += Delete_User;
            deleteFrame.GestureRecognizers.Add(deleteTap);

            // Save user data action
            SaveButton = new ImageButton
            {
                WidthRequest = 30,
                CornerRadius = 25,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Padding = new Thickness(5),
                BackgroundColor = Color.Transparent,
                Source = new FontImageSource
                {
                    FontFamily = "Icons",
                    Color = Color.White,
                    Glyph = (string)Application.Current.Resources["SaveIcon"]
                }
            };
            SaveButton.Clicked += SaveButton_Clicked;

            var saveLabel = new Label
            {
                Text = AppResources.UserSave,
                FontFamily = "PoppinsRegular",
                FontSize = 17,
                TextColor = Color.White,
                VerticalOptions = LayoutOptions.Center
            };

            var saveFrame = new Frame
            {
                CornerRadius = 10,
                Margin = new Thickness(0),
                Padding = new Thickness(10),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = greenColor,
                HasShadow = false,
                Content = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children = { SaveButton, saveLabel }
                }
            };
            var saveTap = new TapGestureRecognizer();
            saveTap.Tapped += SaveButton_Clicked;
            saveFrame.GestureRecognizers.Add(saveTap);

            var actionsFrame = new Frame
            {
                CornerRadius = 10,
                HasShadow = false,
                BorderColor = darkColor,
                Content = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children = { deleteFrame, saveFrame }
                }
            };

            var separator = new BoxView
            {
                HeightRequest = 1,
                Color = Color.FromHex("#444444"),
                IsVisible = true
            };

            TopBar = new Frame
            {
                BackgroundColor = Color.Transparent,
                HasShadow = false,
                Padding = new Thickness(15, 10, 15, 10),
                Content = new StackLayout
                {
                    Padding = new Thickness(0, -10, 0, -10),
                    Children = { header, actionsFrame, separator }
                }
            };

            #endregion

            var loadingIndicator = new ActivityIndicator
            {
                Scale = 1.5,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Color = darkColor
            };
            loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsLoading");
            loadingIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsLoading");

            #region User name

            var nameLabel = new Label
            {
                Text = AppResources.UserName,
                FontFamily = "Poppins",
                FontSize = 27,
                TextColor = darkColor,
                FontAttributes = FontAttributes.Bold
            };

            var nameEntry = new Entry
            {
                FontFamily = "PoppinsRegular",
                Placeholder = AppResources.UserNamePlaceholder,
                FontSize = 27,
                MaxLength = 40,
                TextColor = darkColor,
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Fill
            };
            nameEntry.SetBinding(Entry.TextProperty, "Name", BindingMode.TwoWay);

            #endregion

            #region Fingerprint

            var fingerLabel = new Label
            {
                Text = AppResources.UserFinger,
                FontFamily = "Poppins",
                FontSize = 27,
                TextColor = darkColor,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold
            };

            var fingerTextLabel = new Label
            {
                Text = AppResources.UserFingerText,
                FontSize = 16,
                VerticalOptions = LayoutOptions.Center,
                FontFamily = "PoppinsRegular",
                TextColor = darkColor
            };

            var addFingerButton = new ImageButton
            {
                Margin = new Thickness(0),
                HorizontalOptions = LayoutOptions.EndAndExpand,
                WidthRequest = 25,
                CornerRadius = 25,
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Center,
                Source = new FontImageSource
                {
                    FontFamily = "Icons",
                    Glyph = (string)Application.Current.Resources["AddIcon"],
                    Color = darkColor
                }
            };
            addFingerButton.Clicked += AddFingerButton;

            var fingerSection = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        Children = { fingerLabel, fingerTextLabel }
                    },
                    addFingerButton
                }
            };

            #endregion

            #region Code

            var codeLabel = new Label
            {
                Text = AppResources.UserCode,
                FontFamily = "Poppins",
                FontSize = 27,
                TextColor = darkColor,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold
            };

            var codeTextLabel = new Label
            {
                Text = AppResources.UserCodeText,
                FontSize = 16,
                VerticalOptions = LayoutOptions.Center,
                FontFamily = "PoppinsRegular",
                TextColor = darkColor
            };

            var codeSection = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children = { codeLabel, codeTextLabel }
            };

            CodeEntry = new Entry
            {
                FontFamily = "PoppinsRegular",
                Placeholder = "––––––",
                FontSize = 25,
                Keyboard = Keyboard.Numeric,
                MaxLength = 6,
                TextColor = darkColor,
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            CodeEntry.SetBinding(Entry.TextProperty, "Code", BindingMode.TwoWay);
            CodeEntry.TextChanged += CodeEntry_TextChanged;

            var codeFrame = new Frame
            {
                HeightRequest = -1,
                Margin = new Thickness(0, 0, 0, 20),
                CornerRadius = 10,
                Padding = new Thickness(5),
                HasShadow = false,
                BorderColor = darkColor,
                Content = CodeEntry
            };

            #endregion

            #region Unlock by phone

            var unlockByPhoneLabel = new Label
            {
                Text = AppResources.UserUnlockByPhone,
                FontFamily = "Poppins",
                FontSize = 27,
                TextColor = darkColor,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold
            };

            UserUnlockByPhoneText = new Label
            {
                Text = AppResources.UserUnlockByPhoneText,
                TextColor = darkColor,
                FontFamily = "PoppinsRegular",
                FontSize = 16
            };

            UserUnlockByPhoneStatus = new Label();

            var inactiveTrigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding("UnlockByPhone"),
                Value = "false"
            };
            inactiveTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = AppResources.UserUnlockByPhoneStatusInactive });
            UserUnlockByPhoneStatus.Triggers.Add(inactiveTrigger);

            var activeTrigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding("UnlockByPhone"),
                Value = "true"
            };
            activeTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = AppResources.UserUnlockByPhoneStatusActive });
            UserUnlockByPhoneStatus.Triggers.Add(activeTrigger);

            var unlockByPhoneSection = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children = { unlockByPhoneLabel, UserUnlockByPhoneText, UserUnlockByPhoneStatus }
            };

            var unlockByPhoneValue = new Label
            {
                FontFamily = "PoppinsRegular",
                FontSize = 25,
                TextColor = darkColor,
                HorizontalOptions = LayoutOptions.Center
            };
            unlockByPhoneValue.SetBinding(Label.TextProperty, "UnlockByPhoneString");

            UnlockByPhoneString = new Frame
            {
                Margin = new Thickness(0, 0, 0, 10),
                CornerRadius = 10,
                Padding = new Thickness(16, 6, 16, 6),
                HasShadow = false,
                BorderColor = darkColor,
                Content = unlockByPhoneValue
            };
            UnlockByPhoneString.SetBinding(VisualElement.IsVisibleProperty, "UnlockByPhone");

            // Add a phone
            AddPhoneButton = new Button
            {
                Text = AppResources.UserAddPhoneButton,
                BackgroundColor = greenColor,
                TextColor = Color.White,
                CornerRadius = 10
            };
            AddPhoneButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("UnlockByPhone", converter: (IValueConverter)Resources["InvertedBoolConverter"]));
            AddPhoneButton.Clicked += AddPhone_Clicked;

            // Remove a phone
            RemovePhoneButton = new Button
            {
                Text = AppResources.UserRemovePhoneButton,
                BackgroundColor = redColor,
                TextColor = Color.White,
                CornerRadius = 10
            };
            RemovePhoneButton.SetBinding(VisualElement.IsEnabledProperty, "UnlockByPhone");
            RemovePhoneButton.Clicked += RemovePhone_Clicked;

            // Change a phone name
            ChangePhoneNameButton = new Button
            {
                Text = AppResources.UserChangePhoneNameButton,
                BackgroundColor = Color.Gray,
                TextColor = Color.White,
                CornerRadius = 10
            };
            ChangePhoneNameButton.SetBinding(VisualElement.IsEnabledProperty, "UnlockByPhone");
            ChangePhoneNameButton.Clicked += ChangePhoneName_Clicked;

            UnlockByPhoneButtons = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children = { AddPhoneButton, RemovePhoneButton, ChangePhoneNameButton }
            };

            #endregion

            #region Relays

            var relaysLabel = new Label
            {
                Text = AppResources.UserRelays,
                TextColor = darkColor,
                FontSize = 27,
                FontFamily = "Poppins",
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold
            };

            var relay1Label = new Label
            {
                Text = AppResources.Relay1,
                FontFamily = "PoppinsRegular",
                HorizontalOptions = LayoutOptions.Center,
                FontSize = 17,
                TextColor = Color.DimGray
            };

            Relay1 = new Switch
            {
                Scale = 1.2,
                HorizontalOptions = LayoutOptions.Center,
                OnColor = switchColor,
                ThumbColor = Color.WhiteSmoke
            };
            Relay1.SetBinding(Switch.IsToggledProperty, "Relay1", BindingMode.TwoWay);
            Relay1.Toggled += Relay1_Toggled;

            var relay2Label = new Label
            {
                Text = AppResources.Relay2,
                FontFamily = "PoppinsRegular",
                HorizontalOptions = LayoutOptions.Center,
                FontSize = 17,
                TextColor = Color.DimGray
            };

            Relay2 = new Switch
            {
                Scale = 1.2,
                HorizontalOptions = LayoutOptions.Center,
                OnColor = switchColor,
                ThumbColor = Color.WhiteSmoke
            };
            Relay2.SetBinding(Switch.IsToggledProperty, "Relay2", BindingMode.TwoWay);
            Relay2.Toggled += Relay2_Toggled;

            var relaysGrid = new Grid();
            relaysGrid.Children.Add(relay1Label, 0, 1);
            relaysGrid.Children.Add(Relay1, 0, 0);
            relaysGrid.Children.Add(relay2Label, 1, 1);
            relaysGrid.Children.Add(Relay2, 1, 0);

            var relaysFrame = new Frame
            {
                HeightRequest = -1,
                Margin = new Thickness(0, 0, 0, 20),
                CornerRadius = 10,
                Padding = new Thickness(10),
                HasShadow = false,
                BorderColor = darkColor,
                Content = relaysGrid
            };

            #endregion

            #region Blocked

            var blockedLabel = new Label
            {
                Text = AppResources.UserBlocked,
                TextColor = darkColor,
                FontSize = 27,
                FontFamily = "Poppins",
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold
            };

            var blockedTextLabel = new Label
            {
                Text = AppResources.UserBlockedText,
                TextColor = darkColor,
                FontFamily = "PoppinsRegular",
                FontSize = 16
            };

            var blockedSwitch = new Switch
            {
                Scale = 1.2,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                OnColor = switchColor,
                ThumbColor = Color.WhiteSmoke
            };
            blockedSwitch.SetBinding(Switch.IsToggledProperty, "Blocked", BindingMode.TwoWay);

            var blockedSection = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new StackLayout
                    {
                        Children = { blockedLabel, blockedTextLabel }
                    },
                    blockedSwitch
                }
            };

            #endregion

            var detailsScroll = new ScrollView
            {
                Content = new StackLayout
                {
                    Padding = new Thickness(15, 0, 15, 15),
                    Children =
                    {
                        nameLabel,
                        nameEntry,
                        fingerSection,
                        codeSection,
                        codeFrame,
                        unlockByPhoneSection,
                        UnlockByPhoneString,
                        UnlockByPhoneButtons,
                        relaysLabel,
                        relaysFrame,
                        blockedSection
                    }
                }
            };
            detailsScroll.SetBinding(VisualElement.IsVisibleProperty, "IsVisible");

            Content = new StackLayout
            {
                Children = { TopBar, loadingIndicator, detailsScroll }
            };
        }
    }
}
