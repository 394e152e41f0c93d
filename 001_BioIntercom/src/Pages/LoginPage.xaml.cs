using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BioIntercom.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        private readonly string[] Password = new string[4]; // make new empty array
        private int Digits = 0; // current typed digits
        // The PIN is the app setting "Pin", 1234 while none is stored.
        private readonly string[] Secret = (Application.Current.Properties.TryGetValue("Pin", out object pin) ? (string)pin : "1234").Select(c => c.ToString()).ToArray();

        public LoginPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Adds numbers 1 - 9 and 0 to empty array (string Password)
        /// </summary>
        private async void Button_Clicked(object sender, EventArgs e) // give sender 1 - 9 and 0 buttons class (button)
        {
            Button ButtonGotPressed = (Button)sender; // sender is pressed button
            // Digits is both the count typed so far and the index of the next free slot, from 0 to
            // 3. It is read here before it is incremented.
            Password[Digits] = ButtonGotPressed.Text; // index of array Digits == Text of button pressed

            if (Digits == 0)
            {
                Digit0.Text = "●";
                Digits++;
            }
            else if (Digits == 1)
            {
                Digit1.Text = "●";
                Digits++;
            }
            else if (Digits == 2)
            {
                Digit2.Text = "●";
                Digits++;
            }
            else if (Digits == 3)
            {
                Digit3.Text = "●";

                // SequenceEqual compares the four strings in order, so "4321" does not match.
                // Whatever text the pressed button carries is stored, including the gear button's.
                if (Password.SequenceEqual(Secret)) // array Password is the same as array Secret
                {
                    await Navigation.PushAsync(new MainMenuPage());
                }
                else
                {
                    // Animation if password is false
                    await PassowrdContainer.TranslateTo(-10, 0, 150, Easing.SpringIn);
                    // This returns the grid to its resting offset after the 10-unit shift left.
                    await PassowrdContainer.TranslateTo(0, 0, 150, Easing.SpringOut);
                }

                // The reset runs only after the push or the shake has been awaited. Password is
                // not cleared; each slot is overwritten on the next entry.
                Digits = 0; // start typing from the first digit again
                Digit0.Text = "○";
                Digit1.Text = "○";
                Digit2.Text = "○";
                Digit3.Text = "○";
            }
        }

        /// <summary>
        /// Removes last digits of empty array (Password)
        /// </summary>
        private void Delete_Button_Clicked(object sender, EventArgs e)
        {
            if (Digits > 0 && Digits < 4)
            {
                if (Digits == 1)
                    Digit0.Text = "○";
                else if (Digits == 2)
                    Digit1.Text = "○";
                else if (Digits == 3)
                    Digit2.Text = "○";

                // The removed slot keeps its old value until the next key press overwrites it.
                Digits--;
            }
        }
    }
}
