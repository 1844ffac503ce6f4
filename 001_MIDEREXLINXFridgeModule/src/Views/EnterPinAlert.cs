/*
 * Opens a modal alert that holds a numeric keypad view and returns the digits the user entered
 * once the alert closes. The constructor builds one keypad view through the controller, and every
 * prompt reuses that view. EnterPinPrompt wires the digit and delete buttons to the two handlers,
 * awaits the alert, then reads the result back. The label text is the only PIN buffer, and both
 * handlers edit it.
 */
using System;
namespace MIDEREX.LINX.FridgeModule.Views
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Android.Widget;
    using Android.Content;
    using Android.App;
    using Android.Views;
    using WelbeBex.Xplat.UI;
    using WelbeBex.Xplat.UI.Droid;

	public class EnterPinAlert
    {
        Alert pinAlert;
		EnterPinView contentView;
		Activity activity;

        public EnterPinAlert(Activity activity, XViewController controller)
        {
			this.activity = activity;
			contentView = controller.CreateView<EnterPinView>();
        }

		public async Task<string> EnterPinPrompt()
		{
			// Handlers are attached per prompt and detached after it closes, so the shared view
			// never keeps handlers from an earlier prompt. Each prompt starts from an empty PIN.
			contentView.pinLabel.Text = "";
			for (int digIndex = 0; digIndex < contentView.numberButtons.Count; digIndex++)
			{
				contentView.numberButtons[digIndex].Actioned += ButtonActioned;
			}
			contentView.delButton.Actioned += DelButtonActioned;

			pinAlert = new Alert
			{
				Mode = AlertMode.OKAction,
				Title = Strings.EnterPinCode,
				PrimaryButton = Strings.AlertButtonLabelOK,
				BottomCustomView = contentView
			};
			// Execution resumes only after the alert closes, so the label text read below includes
			// every tap made while it was open.
			await pinAlert.OpenAsync(this.activity);

			for (int digIndex = 0; digIndex < contentView.numberButtons.Count; digIndex++)
			{
				contentView.numberButtons[digIndex].Actioned -= ButtonActioned;
			}
			contentView.delButton.Actioned -= DelButtonActioned;

			return contentView.pinLabel.Text;
		}

        private void ButtonActioned(object sender, EventArgs e)
        {
            var text = contentView.pinLabel.Text;
            // A null label text makes the lifted comparison false, so nothing is added. Otherwise
            // digits are added up to six: "12345" plus a tap on 6 gives "123456", and a seventh
            // tap is ignored.
            if (text?.Length < 6)
            {
                contentView.pinLabel.Text = text + (sender as ITextButton).Text;
            }
        }

        private void DelButtonActioned(object sender, EventArgs e)
        {
            var text = contentView.pinLabel.Text;
            if (text?.Length > 0)
            {
                // Drops the last character, so "123" becomes "12". An empty or null text is left
                // as it is.
                contentView.pinLabel.Text = text.Remove(text.Length - 1);
            }
        }
    }
}
