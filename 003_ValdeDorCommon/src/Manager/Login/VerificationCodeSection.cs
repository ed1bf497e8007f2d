/*
 * A panel that confirms a newly registered account with an emailed code. Awake wires the check
 * button, which becomes interactable only when editing ends with non-empty code text. VerifyAsync
 * sends usernameInput's text, with dots turned into commas but the case kept, together with the
 * code to RegisterVerify. It then polls each frame for up to 30 real seconds. Success clears the
 * panel and raises OnAccountVerified; a failure or a timeout shows red text.
 */
using ValdeDor.Common.Utilities;
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValdeDor.Common.Manager.Login
{
    [System.Serializable]
    public class VerificationCodeSection : MonoBehaviour
    {
        /// <summary>
        /// Invoked only after ResetPanel, so handlers see empty username and code fields.
        /// </summary>
        public Action OnAccountVerified;

        [SerializeField] private TMP_InputField verificationCodeInput;
        [SerializeField] private Button checkVerificationButton;
        public TextMeshProUGUI ErrorMessageLabel;

        public TMP_InputField usernameInput;

        public Button returnToLoginButton;

        private const float REQUEST_TIMEOUT_SECONDS = 30f;

        private void Awake()
        {
            verificationCodeInput.onEndEdit.AddListener(val =>
            {
                checkVerificationButton.interactable = !string.IsNullOrEmpty(val);
            });

            checkVerificationButton.onClick.AddListener(Verify);
        }

        /// <summary>
        /// Every deactivation, including ActivateSection(false), empties the fields.
        /// </summary>
        private void OnDisable()
        {
            ResetPanel();
        }
        private void Verify()
        {
            StartCoroutine(VerifyAsync());
        }

        private IEnumerator VerifyAsync()
        {
            var verificationCode = verificationCodeInput.text;
            var formattedEmail = usernameInput.text.Replace('.', ',');
            NetworkManagerUser.RegisterData data = null;
            NetworkManagerUser.Instance.RegisterVerify(
                formattedEmail,
                verificationCode,
                (result) => data = result);

            var timeoutAt = Time.realtimeSinceStartup + REQUEST_TIMEOUT_SECONDS;
            // A reply arriving after the timeout sets only the captured local, which nothing reads
            // any more.
            while (data == null && Time.realtimeSinceStartup < timeoutAt)
            {
                yield return null;
            }

            if (data == null)
            {
                ErrorMessageLabel.color = Color.red;
                ErrorMessageLabel.text = "The account-verification request timed out. Please try again.";
                yield break;
            }

            if (data.isValid)
            {
                ErrorMessageLabel.color = Color.green;
                ErrorMessageLabel.text = ObderexPlatformMessageUtility.ToUserFacing(
                    data.message,
                    "Account verified successfully.");
                ResetPanel();
                OnAccountVerified?.Invoke();
            }
            else
            {
                ErrorMessageLabel.color = Color.red;
                ErrorMessageLabel.text = ObderexPlatformMessageUtility.ToUserFacing(
                    data.message,
                    "Obderex Platform could not verify the account.");
            }
        }

        public void ActivateSection(bool active)
        {
            gameObject.SetActive(active);
            if (active)
                EventSystem.current.SetSelectedGameObject(verificationCodeInput.gameObject);

            // The button starts disabled even if the code field already holds text, and stays that
            // way until onEndEdit fires with a value.
            checkVerificationButton.interactable = false;
        }

        public void ResetPanel()
        {
            usernameInput.text = verificationCodeInput.text = string.Empty;
            checkVerificationButton.interactable = false;
        }

    }
}
