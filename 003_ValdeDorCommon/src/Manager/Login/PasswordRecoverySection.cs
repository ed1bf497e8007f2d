/*
 * A three-step password-recovery panel: it sends a reset email, checks the emailed code, then sets
 * a new password. Each step is a coroutine that checks its input locally, starts a
 * NetworkManagerUser request whose callback fills a local variable, and polls once per frame until
 * a result arrives or 30 real seconds pass. A successful first step shows verifyCodeSection, a
 * successful second step shows newPasswordSection, and a successful last step clears the panel and
 * clicks returnToLoginButton. All feedback goes through SetMessage into one label.
 */
using ValdeDor.Common.Utilities;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValdeDor.Common.Manager.Login
{
    [System.Serializable]
    public class PasswordRecoverySection : MonoBehaviour
    {
        /// <summary>
        /// The email field is read again by every step, so editing it after the first step changes
        /// the address the later requests use.
        /// </summary>
        [SerializeField] private TMP_InputField emailInput;
        [SerializeField] private Button sendResetEmailButton;

        /// <summary>
        /// Shown only after SendResetEmail succeeds, and hidden again by ResetPanel.
        /// </summary>
        [Space]
        [SerializeField] private GameObject verifyCodeSection;

        [SerializeField] private TMP_InputField verificationCodeInput;

        [SerializeField] private Button verificationCodeButton;

        /// <summary>
        /// Shown only after VerifyCode succeeds, and hidden again by ResetPanel.
        /// </summary>
        [Space]
        [SerializeField] private GameObject newPasswordSection;

        [SerializeField] TMP_InputField passwordInput;
        [SerializeField] TMP_InputField verifyPasswordInput;

        [SerializeField] private Button resetPasswordButton;

        [Space]
        [SerializeField] private TextMeshProUGUI errorMessageLabel;

        /// <summary>
        /// Its onClick is invoked from code after a successful reset, so its listeners run as if
        /// the user had clicked it.
        /// </summary>
        public Button returnToLoginButton;

        /// <summary>
        /// This is measured against Time.realtimeSinceStartup, so Time.timeScale does not affect
        /// the timeout.
        /// </summary>
        private const float REQUEST_TIMEOUT_SECONDS = 30f;

        /// <summary>
        /// The send and verify buttons become interactable only when editing ends with non-empty
        /// text, because onEndEdit does not fire on every keystroke.
        /// </summary>
        private void Start()
        {
            emailInput.onEndEdit.AddListener(val =>
            {
                sendResetEmailButton.interactable = !string.IsNullOrEmpty(val);
            });

            sendResetEmailButton.onClick.AddListener(() =>
            {
                // Each click starts a new coroutine that reads the field text at the moment of the
                // click.
                StartCoroutine(SendResetEmail(emailInput.text));
            });

            verificationCodeButton.onClick.AddListener(() =>
            {
                StartCoroutine(VerifyCode(emailInput.text, verificationCodeInput.text));
            });
            verificationCodeInput.onEndEdit.AddListener(val =>
            {
                verificationCodeButton.interactable = !string.IsNullOrEmpty(val);
            });
            // Unlike the other two buttons, this one is not enabled or disabled by any field.
            resetPasswordButton.onClick.AddListener(ResetPassword);
        }

        private IEnumerator SendResetEmail(string email)
        {
            if (!LoginUtilities.IsValidEmail(email))
            {
                SetMessage("Email address is not valid, please try again.", Color.yellow);
                yield break;
            }

            SetMessage("Sending recovery email...", Color.yellow);

            var formattedEmail = email.Replace('.', ',').ToLower();
            NetworkManagerUser.ResetPasswordData data = null;
            // The callback only assigns data, and the loop below watches it; a null result looks
            // the same as no reply and ends in the timeout message.
            NetworkManagerUser.Instance.ResetPassword(
                formattedEmail,
                (result) => data = result);

            var timeoutAt = Time.realtimeSinceStartup + REQUEST_TIMEOUT_SECONDS;
            // Yielding null waits one frame; a request started at 12.0 seconds of real time stops
            // waiting at 42.0.
            while (data == null && Time.realtimeSinceStartup < timeoutAt)
            {
                yield return null;
            }

            // A reply that arrives after this point is ignored, because the coroutine has already
            // ended.
            if (data == null)
            {
                SetMessage("The recovery-email request timed out. Please try again.", Color.yellow);
                yield break;
            }

            if (data.isValid)
            {
                SetMessage(
                    ObderexPlatformMessageUtility.ToUserFacing(
                        data.message,
                        "Recovery email sent successfully."),
                    Color.white);
                // Showing the code section is the only way this panel moves on to the second step.
                verifyCodeSection.SetActive(true);
            }
            else
            {
                SetMessage(
                    ObderexPlatformMessageUtility.ToUserFacing(
                        data.message,
                        "Obderex Platform could not send the recovery email."),
                    Color.yellow);
            }
        }

        private IEnumerator VerifyCode(string email, string authCode)
        {
            // The email is checked again because the field may have changed since the first step.
            if (!LoginUtilities.IsValidEmail(email))
            {
                SetMessage("Email address is not valid, please try again.", Color.yellow);
                yield break;
            }

            SetMessage("Verifying recovery code...", Color.yellow);

            var formattedEmail = email.Replace('.', ',').ToLower();
            NetworkManagerUser.ResetPasswordData data = null;
            NetworkManagerUser.Instance.ResetPasswordVerify(
                formattedEmail,
                authCode,
                (result) => data = result);

            var timeoutAt = Time.realtimeSinceStartup + REQUEST_TIMEOUT_SECONDS;
            while (data == null && Time.realtimeSinceStartup < timeoutAt)
            {
                yield return null;
            }

            if (data == null)
            {
                SetMessage("The recovery-code request timed out. Please try again.", Color.yellow);
                yield break;
            }

            if (data.isValid)
            {
                // On success the label is cleared rather than showing a server message.
                SetMessage(string.Empty, Color.white);
                newPasswordSection.SetActive(true);
            }
            else
            {
                SetMessage(
                    ObderexPlatformMessageUtility.ToUserFacing(
                        data.message,
                        "Obderex Platform could not verify the recovery code."),
                    Color.yellow);
            }
        }

        /// <summary>
        /// Hides both later sections, empties all five texts including the label, and disables the
        /// two gated buttons, which returns the panel to the first step.
        /// </summary>
        public void ResetPanel()
        {
            verifyCodeSection.SetActive(false);
            newPasswordSection.SetActive(false);
            // The label is cleared directly here, so SetMessage and its colour change are
            // bypassed.
            emailInput.text = verificationCodeInput.text = passwordInput.text = verifyPasswordInput.text = errorMessageLabel.text = string.Empty;

            sendResetEmailButton.interactable = verificationCodeButton.interactable = false;
        }

        /// <summary>
        /// A void wrapper, so it can be added as a button listener.
        /// </summary>
        public void ResetPassword()
        {
            StartCoroutine(ResetPasswordAsync());
        }

        public IEnumerator ResetPasswordAsync()
        {
            SetMessage("Resetting password...", Color.yellow);

            // All three field values are read before validation, so later edits do not change this
            // request.
            var formattedEmail = emailInput.text.Replace('.', ',').ToLower();
            var password = passwordInput.text;
            var authCode = verificationCodeInput.text;

            // Validation receives the raw email text and both password entries, and its output
            // message is shown in red.
            if (LoginUtilities.ValidatePassword(emailInput.text, passwordInput.text, verifyPasswordInput.text, out var validationMessage) == false)
            {
                SetMessage(validationMessage, Color.red);
                yield break;
            }

            NetworkManagerUser.ResetPasswordData data = null;
            NetworkManagerUser.Instance.ResetPasswordUpdate(
                formattedEmail,
                password,
                authCode,
                (result) => data = result);

            var timeoutAt = Time.realtimeSinceStartup + REQUEST_TIMEOUT_SECONDS;
            while (data == null && Time.realtimeSinceStartup < timeoutAt)
            {
                yield return null;
            }

            if (data == null)
            {
                SetMessage("The password-reset request timed out. Please try again.", Color.red);
                yield break;
            }

            if (data.isValid)
            {
                SetMessage(
                    ObderexPlatformMessageUtility.ToUserFacing(
                        data.message,
                        "Password reset successfully."),
                    Color.green);
                // ResetPanel runs right after the success message is set, so it empties that label
                // before the login button is clicked.
                ResetPanel();
                returnToLoginButton.onClick.Invoke();
            }
            else
            {
                SetMessage(
                    ObderexPlatformMessageUtility.ToUserFacing(
                        data.message,
                        "Obderex Platform could not reset the password."),
                    Color.red);
            }
        }

        /// <summary>
        /// default(Color) is transparent black, so an omitted colour, or an explicit (0,0,0,0),
        /// becomes white. The text passes through ReplaceObsoleteBranding before it is shown.
        /// </summary>
        public void SetMessage(string message = "", Color messageColor = default)
        {
            if (messageColor == default)
                messageColor = UnityEngine.Color.white;

            errorMessageLabel.color = messageColor;
            errorMessageLabel.text = ObderexPlatformMessageUtility.ReplaceObsoleteBranding(message);
        }

        /// <summary>
        /// When the section is activated, the email field gets the EventSystem selection so that
        /// keyboard input goes there first.
        /// </summary>
        public void ActivateSection(bool active)
        {
            gameObject.SetActive(active);
            if (active)
                EventSystem.current.SetSelectedGameObject(emailInput.gameObject);
        }
    }
}
