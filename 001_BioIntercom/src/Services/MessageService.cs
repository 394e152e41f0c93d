namespace BioIntercom.Services {
    /// <summary>
    /// Service class for displaying messages and prompts to the user.
    /// </summary>
    public class MessageService : Models.IMessageService {
        /// <summary>
        /// Displays a question dialog with specified title and answer options.
        /// </summary>
        /// <param name="title">Dialog title.</param>
        /// <param name="text">Question text.</param>
        /// <param name="yes">Text for positive response option.</param>
        /// <param name="no">Text for negative response option.</param>
        /// <returns>Task representing the asynchronous operation. Returns true if the user selected the positive response, otherwise false.</returns>
        public async System.Threading.Tasks.Task<bool> DisplayQuestion(string title, string text, string yes, string no) {
            // Runs on whatever page is MainPage at call time, so the dialog can appear over a page
            // other than the caller's. There must be a current Application with MainPage set, or
            // this throws a NullReferenceException.
            return await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(title, text, yes, no);
        }

        /// <summary>
        /// Shows a prompt with specified options for the user to choose from.
        /// </summary>
        /// <param name="title">Prompt title.</param>
        /// <param name="cancel">Text for the cancel option.</param>
        /// <param name="destruction">Text for the destruction option.</param>
        /// <param name="buttons">Array of action button texts.</param>
        /// <returns>Task representing the asynchronous operation. Returns the text of the selected option.</returns>
        public async System.Threading.Tasks.Task<string> ShowPrompt(string title, string cancel, string destruction, params string[] buttons) {
            // Gives back the tapped button's text, so callers must compare it against the same
            // strings they passed in. Cancelling with the cancel button returns its text.
            return await Xamarin.Forms.Application.Current.MainPage.DisplayActionSheet(title, cancel, destruction, buttons);
        }
    }
}
