/*
 * Drives the login screen: a licence agreement gate, an optional account-type chooser, and the
 * login, registration, password recovery and verification panels, which SwapPanels switches
 * between. Start wires buttons and input events once, and OnEnable restores a remembered username.
 * Login or LoginAsGuest validates input and starts a coroutine that calls NetworkManagerUser and
 * polls each frame for its callback result, up to a 30 second real-time limit. loginRoutine marks
 * an attempt in progress, and each return path of the login coroutines clears it. A successful
 * account login stores the user, raises the static LoginSucceeded event and loads the next scene
 * by build index.
 */
using System;
using System.Collections;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Constants_Scenes = ValdeDor.Common.Utilities.Constants.Scenes;

namespace ValdeDor.Common.Manager.Login
{
    public class LoginManager : MonoBehaviour
    {
        /// <summary>
        /// Measured against realtimeSinceStartup, so time scale does not stretch it; each network
        /// request gets its own full window, including both registration steps.
        /// </summary>
        private const float LOGIN_TIMEOUT_SECONDS = 30f;

        /// <summary>
        /// Each value maps to one section in SwapPanels and to a back target in GetPreviousPanel.
        /// </summary>
        public enum LoginPanelName { Login, Register, ResetPassword, SelectAccountType, VerifyAccount }

        [Serializable]
        class LicenseAgreementSection
        {
            public GameObject Section;
            public ScrollRect ScrollRect;
            public Button AcceptButton;
        }

        [Serializable]
        class SelectAccountTypeSection
        {
            public GameObject Section;
            public Button GoToAccountLogin;
            public Button SignAsGuest;
        }

        [Serializable]
        class AuthSection
        {
            public GameObject Section;
            public TMP_InputField Username;
            public TMP_InputField Password;

            /// <summary>
            /// Only the password is emptied; the username stays, and subclasses add their own
            /// fields.
            /// </summary>
            public virtual void ClearFields() { Password.text = string.Empty; }
        }

        [Serializable]
        class LoginAuthSection : AuthSection
        {
            public Toggle RememberMe;
            public TextMeshProUGUI LoginMessageLabel;
            public Button LoginButton;
            public Button OpenRegisterMenuButton;
            public Button OpenPasswordRecoveryButton;
        }

        [Serializable]
        class RegisterAuthSection : AuthSection
        {
            public TMP_InputField ConfirmPassword;
            public TextMeshProUGUI RegisterMessageLabel;
            public Button RegisterButton;
            public Button ReturnToLoginButton;

            public override void ClearFields()
            {
                base.ClearFields();
                ConfirmPassword.text = null;
                ConfirmPassword.text = null;
            }
        }

        [Serializable]
        class DomainSelectionSection
        {
            public GameObject Section;
            public Button ContinueButton;
        }

        [SerializeField] private LicenseAgreementSection licenseAgreementSection;

        [Tooltip("May be null if Guest accounts are not allowed")]
        [SerializeField] private SelectAccountTypeSection selectAccountSection;
        [SerializeField] private LoginAuthSection loginSection;
        [SerializeField] private RegisterAuthSection registerSection;
        [SerializeField] private VerificationCodeSection verifyAccountSection;
        [SerializeField] private PasswordRecoverySection passwordRecoverySection;

        [SerializeField] private Button backButton;
        /// <summary>
        /// Reset to empty on enable, whenever the password text changes, and after a failed or
        /// timed-out login.
        /// </summary>
        private string _loadedPassword;


        /// <summary>
        /// Non-null while a login or guest login coroutine runs; Login and LoginAsGuest return at
        /// once while it is set.
        /// </summary>
        Coroutine loginRoutine;

        /// <summary>
        /// The panel shown most recently; GetPreviousPanel reads it to choose the back button's
        /// target.
        /// </summary>
        LoginPanelName _lastPanel;

        

        
        /// <summary>
        /// Static, so listeners need no reference to this component; it is raised after a
        /// successful account login but not after a guest login.
        /// </summary>
        public static event Action LoginSucceeded;

        /// <summary>
        /// Clears static subscribers at subsystem registration, so handlers from an earlier play
        /// session are not kept when domain reload is skipped in the editor.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetLoginNotification()
        {
            LoginSucceeded = null;
        }
        
        /// <summary>
        /// Runs as a coroutine so the login buttons can stay non-interactable for one frame before
        /// being enabled.
        /// </summary>
        IEnumerator Start()
        {
            // The chooser is optional, and its buttons are wired only when its section is
            // assigned.
            if (selectAccountSection.Section != null)
            {
                selectAccountSection.GoToAccountLogin.onClick.AddListener(() => { SwapPanels(LoginPanelName.Login); });
                
                // Guest Account routine
                selectAccountSection.SignAsGuest.onClick.AddListener(LoginAsGuest);
            }

            // A vertical scrollbar value of 0 is the bottom, so the accept button unlocks once the
            // agreement is scrolled to within 1% of its end; nothing here locks it again.
            licenseAgreementSection.ScrollRect.verticalScrollbar.onValueChanged.AddListener((scrollVal) =>
            {
                if (scrollVal <= 0.01f)
                {
                    licenseAgreementSection.AcceptButton.interactable = true;
                }
            });

            // When the key exists, a nonzero value hides the agreement; the accept handler is
            // wired only when the key is missing.
            if (PlayerPrefs.HasKey("EULAAccepted"))
            {
                var eulaAccepted = Convert.ToBoolean(PlayerPrefs.GetInt("EULAAccepted"));
                if (eulaAccepted)
                {
                    licenseAgreementSection.Section.SetActive(false);
                }
            }
            else
            {
                // Saves 1 at once, so later starts find the key and hide the agreement.
                licenseAgreementSection.AcceptButton.onClick.AddListener(() =>
                {
                    PlayerPrefs.SetInt("EULAAccepted", 1);
                    PlayerPrefs.Save();
                    licenseAgreementSection.Section.gameObject.SetActive(false);

                    FocusLoginInput();
                });
            }

            loginSection.LoginButton.onClick.AddListener(Login);

            registerSection.RegisterButton.onClick.AddListener(Register);

            loginSection.OpenRegisterMenuButton.onClick.AddListener(() => { SwapPanels(LoginPanelName.Register); });

            registerSection.ReturnToLoginButton.onClick.AddListener(() => { SwapPanels(LoginPanelName.Login); });
            passwordRecoverySection.returnToLoginButton.onClick.AddListener(() => { SwapPanels(LoginPanelName.Login); });

            // Any edit to the password field discards the loaded password.
            loginSection.Password.onValueChanged.AddListener((_) => { _loadedPassword = string.Empty; });

            // Log In on Enter Key press
            loginSection.Password.onEndEdit.AddListener(OnPasswordEndEdit);

            verifyAccountSection.returnToLoginButton.onClick.AddListener(() => { SwapPanels(LoginPanelName.Login); });
            // A completed verification goes straight to the next scene without another login.
            verifyAccountSection.OnAccountVerified += LoadNextScene;
            // == End Prepare Panels Routines === //

            EnableDisableLoginAndRegistration(false);
            // Login and the register-menu button cannot be clicked until this yield returns on the
            // next frame.
            yield return null;
            EnableDisableLoginAndRegistration(true);

            // Clear messages
            SetMessage(loginSection.LoginMessageLabel);
            SetMessage(registerSection.RegisterMessageLabel);

            // == Prepare Back Button == //
            // Start by SelectAccountSection if is present
            _lastPanel = selectAccountSection.Section != null ? LoginPanelName.SelectAccountType : LoginPanelName.Login;
            if (backButton != null)
            {
                backButton.onClick.AddListener(SwapToPreviousPanel);
            }

            // Focus comes last, after panels and labels are prepared.
            FocusLoginInput();

            // == End Prepare Back Button == //
        }

        private void EnableDisableLoginAndRegistration(bool enable)
        {
            loginSection.LoginButton.interactable = enable;
            loginSection.OpenRegisterMenuButton.interactable = enable;
        }

        /// <summary>
        /// Focuses only when the login panel is shown and the agreement is not covering it; an
        /// empty username gets focus first, otherwise the password.
        /// </summary>
        private void FocusLoginInput()
        {
            if (!loginSection.Section.activeInHierarchy)
                return;
            
            if (licenseAgreementSection.Section.activeInHierarchy)
                return;

            var eventSystem = EventSystem.current;
            if (eventSystem == null)
                return;

            var inputToFocus = string.IsNullOrWhiteSpace(loginSection.Username.text)
                ? loginSection.Username
                : loginSection.Password;

            eventSystem.SetSelectedGameObject(inputToFocus.gameObject);
            inputToFocus.ActivateInputField();
        }

        /// <summary>
        /// onEndEdit also fires when focus leaves the field, so login runs only if Enter or keypad
        /// Enter was pressed this frame; with no keyboard device nothing happens.
        /// </summary>
        private void OnPasswordEndEdit(string _)
        {
            var keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.enterKey.wasPressedThisFrame && !keyboard.numpadEnterKey.wasPressedThisFrame)
                return;

            Login();
        }

        /// <summary>
        /// Clears the password without firing onValueChanged and ticks Remember Me exactly when a
        /// username was saved; an empty saved name leaves the username field as it was.
        /// </summary>
        void OnEnable()
        {
            _loadedPassword = string.Empty;
            loginSection.Password.SetTextWithoutNotify(string.Empty);
            
            var username = PlayerPrefs.GetString("Username");
            if (!string.IsNullOrEmpty(username))
                loginSection.Username.text = username;
            loginSection.RememberMe.isOn = !string.IsNullOrEmpty(username);
            
            SetMessage(loginSection.LoginMessageLabel);
        }

        /// <summary>
        /// Checks input locally before any network call: the username field is trimmed in place, a
        /// lowercased copy is tested, and the message says which field is empty.
        /// </summary>
        public void Login()
        {
            if (loginRoutine != null) return;

            // remove whitespaces from ends
            loginSection.Username.SetTextWithoutNotify(loginSection.Username.text.Trim());
            
            var username = loginSection.Username.text.ToLower();
            bool isUsernameEmpty = string.IsNullOrWhiteSpace(username);
            bool isPasswordEmpty = string.IsNullOrWhiteSpace(loginSection.Password.text);
            if (isUsernameEmpty || isPasswordEmpty)
            {
                // Inside this branch at least one flag is true, so equal flags mean both fields
                // are empty.
                var isWholeEmpty = isUsernameEmpty == isPasswordEmpty;

                string message;
                if (!isWholeEmpty)
                    message = isUsernameEmpty ? "Please enter your username." : "Please enter your password.";
                else
                    message = "Please enter your username and password.";

                SetMessage(loginSection.LoginMessageLabel, message, Color.red);
                return;
            }

            // Email format is checked only when the name contains '@'; a plain name such as 'ann'
            // goes straight to the coroutine.
            if (username.Contains("@") && !LoginUtilities.IsValidEmail(username))
            {
                SetMessage(loginSection.LoginMessageLabel, "Make sure your username is a valid email.", Color.red);
                return;
            }

            loginRoutine = StartCoroutine(LoginAsync());
        }
       

        /// <summary>
        /// Uses the same loginRoutine as account login, so a guest attempt cannot start while any
        /// login is running.
        /// </summary>
        public void LoginAsGuest()
        {
            if (loginRoutine != null) return;
            loginRoutine = StartCoroutine(LoginAsGuestAsync());
        }

        private IEnumerator LoginAsync()
        {
            SetMessage(loginSection.LoginMessageLabel, "Logging in...", Color.yellow);
            // A reply can come at once (no platform address); waiting a frame first lets Login store
            // loginRoutine before this routine clears it, so the routine never stays set once done.
            yield return null;

            var password = loginSection.Password.text;
            var username = loginSection.Username.text.ToLower();

            // result stays null until the callback runs; the loop below checks once per frame
            // until it arrives or the deadline passes.
            NetworkManagerUser.LoginData result = null;
            NetworkManagerUser.Instance.Login(username, password, data => { result = data; });

            float timeoutAt = Time.realtimeSinceStartup + LOGIN_TIMEOUT_SECONDS;
            while (result == null && Time.realtimeSinceStartup < timeoutAt)
                yield return null;

            // A callback arriving after the timeout still writes the captured local, but nothing
            // reads it after this exit.
            if (result == null)
            {
                SetMessage(loginSection.LoginMessageLabel, "Obderex Platform login timed out. Please try again.", Color.red);
                loginSection.Password.text = _loadedPassword = string.Empty;
                loginRoutine = null;
                yield break;
            }

            // Turns the service message into user-facing text, with the fallback picked by
            // isValid.
            result.message = ObderexPlatformMessageUtility.ToUserFacing(result.message,
                result.isValid ? "Successfully logged in." : "Obderex Platform login failed. Please try again.");

            if (result.isValid)
            {
                SetMessage(loginSection.LoginMessageLabel, result.message, Color.green);

                // Remember Me decides whether OnEnable can restore the username; the Password and
                // StarCount keys are removed on every successful login.
                if (loginSection.RememberMe.isOn)
                {
                    PlayerPrefs.SetString("Username", loginSection.Username.text);
                }
                else
                {
                    PlayerPrefs.DeleteKey("Username");
                }

                PlayerPrefs.DeleteKey("Password");
                PlayerPrefs.DeleteKey("StarCount");

                PlayerPrefs.Save();

                loginSection.ClearFields();

                // Username still holds the trimmed name here because ClearFields only empties the
                // password.
                var user = new UserData.User() { UserName = loginSection.Username.text.ToLower() };
                Analytics.AnalyticsManager.SendLoginEvent(user.UserName);
                
                Singleton<UserData>.Instance.CurrentUser = user;
                // Raised before the scene load starts, so listeners run while this scene is still
                // loaded.
                LoginSucceeded?.Invoke();
                
                LoadNextScene();
                
            }
            else
            {
                // Goes to the verification panel only when the account is unverified and the
                // message mentions "verified" in any case; other failures stay on the login panel.
                if (!result.isVerified && result.message.Contains("verified", StringComparison.OrdinalIgnoreCase))
                {
                    verifyAccountSection.usernameInput.text = loginSection.Username.text.ToLower();
                    SetMessage(verifyAccountSection.ErrorMessageLabel, result.message, Color.yellow);
                    SwapPanels(LoginPanelName.VerifyAccount);

                    loginRoutine = null;
                    yield break;
                }

                // The null-coalesce keeps null out of the label.
                SetMessage(loginSection.LoginMessageLabel, result.message ?? "", Color.red);
                loginSection.Password.text = _loadedPassword = string.Empty;
            }

            loginRoutine = null;
        }

        public IEnumerator LoginAsGuestAsync()
        {
            // Guest sign-in fails at once; waiting a frame first lets LoginAsGuest store loginRoutine
            // before this routine clears it, so account login is not blocked afterwards.
            yield return null;
            NetworkManagerUser.LoginData result = null;
            NetworkManagerUser.Instance.Login(data => result = data);

            float timeoutAt = Time.realtimeSinceStartup + LOGIN_TIMEOUT_SECONDS;
            while (result == null && Time.realtimeSinceStartup < timeoutAt)
                yield return null;

            if (result == null)
            {
                SwapPanels(LoginPanelName.Login);
                SetMessage(loginSection.LoginMessageLabel, "Obderex Platform guest login timed out. Please sign in with your account.", Color.red);
                loginRoutine = null;
                yield break;
            }

            if (!result.isValid)
            {
                SwapPanels(LoginPanelName.Login);
                SetMessage(loginSection.LoginMessageLabel,
                    ObderexPlatformMessageUtility.ToUserFacing(result.message,
                        "Guest login is unavailable. Please sign in with your Obderex Platform account."),
                    Color.red);
                loginRoutine = null;
                yield break;
            }

            // Guest sessions force remote Addressables assets, overriding whatever mode
            // AssetsDomainConfig set from its channel dropdown.
            Singleton<StateData>.Instance.AssetMode = StateData.AssetModeType.Addressables;
            Singleton<StateData>.Instance.AssetSource = StateData.AssetSourceType.Remote;
            // The guest user is stored through StateManager's User, while account login assigns
            // the UserData singleton directly.
            Singleton<StateManager>.Instance.User.CurrentUser = new UserData.User() { UserName = "Guest" };

            // Cleared before the scene load is awaited.
            loginRoutine = null;

            // Offset 1 loads the scene one build index past the one that account login and
            // verification load.
            yield return LoadNextSceneAsync(1);
        }

        public void Logout()
        {
            Singleton<StateManager>.Instance.User.CurrentUser = null;
        }

        // Add routing for other scenes AFTER the login scene
        public void LoadNextScene()
        {
            StartCoroutine(LoadNextSceneAsync());
        }

        /// <summary>
        /// Loads the build index Constants.Scenes.SceneBuildIndexNext plus offset: 0 from
        /// LoadNextScene, 1 from the guest path.
        /// </summary>
        public IEnumerator LoadNextSceneAsync(int offset = 0)
        {
            yield return SceneManager.LoadSceneAsync(Constants_Scenes.SceneBuildIndexNext + offset);
        }

        public void Register()
        {
            StartCoroutine(RegisterAsync());
        }

        /// <summary>
        /// Two steps, register and then request a verification code; each waits up to the timeout
        /// and stops at the first failure, showing its message on the register label.
        /// </summary>
        public IEnumerator RegisterAsync()
        {
            SetMessage(registerSection.RegisterMessageLabel, "Registering...", Color.yellow);

            // Converts to lowercase, replaces '.' with ','
            var username = registerSection.Username.text.Replace('.', ',').ToLower();
            var email = registerSection.Username.text.ToLower();
            var password = registerSection.Password.text;
            if (!LoginUtilities.ValidatePassword(email, registerSection.Password.text, registerSection.ConfirmPassword.text, out var validationMessage))
            {
                SetMessage(registerSection.RegisterMessageLabel, validationMessage, Color.red);
                yield break;
            }

            NetworkManagerUser.RegisterData result = null;
            NetworkManagerUser.Instance.Register(username, password, data => result = data);

            float timeoutAt = Time.realtimeSinceStartup + LOGIN_TIMEOUT_SECONDS;
            while (result == null && Time.realtimeSinceStartup < timeoutAt)
                yield return null;

            if (result == null)
            {
                SetMessage(registerSection.RegisterMessageLabel, "Obderex Platform registration timed out. Please try again.", Color.red);
                yield break;
            }

            result.message = ObderexPlatformMessageUtility.ToUserFacing(result.message,
                result.isValid ? "Registration completed successfully." : "Obderex Platform registration failed. Please try again.");

            if (result.isValid)
            {
                // Reset so the polling loop waits for the second callback instead of seeing the
                // first result.
                result = null;
                NetworkManagerUser.Instance.RegisterSend(username, data => result = data);

                // The deadline restarts for the second request.
                timeoutAt = Time.realtimeSinceStartup + LOGIN_TIMEOUT_SECONDS;
                while (result == null && Time.realtimeSinceStartup < timeoutAt)
                    yield return null;

                if (result == null)
                {
                    SetMessage(registerSection.RegisterMessageLabel, "The verification-code request timed out. Please try again.", Color.red);
                    yield break;
                }

                result.message = ObderexPlatformMessageUtility.ToUserFacing(result.message,
                    result.isValid ? "Verification code sent successfully." : "Obderex Platform could not send the verification code.");

                if (result.isValid)
                {
                    // The verification panel gets the lowercased address with dots, not the comma
                    // form sent to the server.
                    verifyAccountSection.usernameInput.text = registerSection.Username.text.ToLower();
                    SetMessage(verifyAccountSection.ErrorMessageLabel, result.message, Color.yellow);
                    registerSection.ClearFields();
                    SwapPanels(LoginPanelName.VerifyAccount);
                }
                else
                {
                    SetMessage(registerSection.RegisterMessageLabel, result.message, Color.red);
                }
            }
            else
            {
                SetMessage(registerSection.RegisterMessageLabel, result.message, Color.red);
            }
        }


        // === Panel Managemeng === //
        public void SetMessage(TextMeshProUGUI label, string message = "",
            Color messageColor = default)
        {
            // Unassigned labels are ignored, so callers need not check optional sections.
            if (label == null) return;

            // default(Color) is transparent black, so a call with only a label leaves empty white
            // text, and an explicitly passed clear colour also becomes white.
            if (messageColor == default)
                messageColor = Color.white;

            label.color = messageColor;
            // Branding is rewritten on every message, the fixed strings in this class included.
            label.text = ObderexPlatformMessageUtility.ReplaceObsoleteBranding(message);
        }

        /// <summary>
        /// Clears both labels and resets password recovery, then passes each section a bool, so
        /// only the section for panelActive stays active.
        /// </summary>
        public void SwapPanels(LoginPanelName panelActive)
        {
            SetMessage(loginSection.LoginMessageLabel);
            SetMessage(registerSection.RegisterMessageLabel);

            passwordRecoverySection.ResetPanel();

            if (selectAccountSection.Section)
                selectAccountSection.Section.SetActive(panelActive == LoginPanelName.SelectAccountType);

            registerSection.Section.SetActive(panelActive == LoginPanelName.Register);
            if (registerSection.Section.activeSelf)
                EventSystem.current.SetSelectedGameObject(registerSection.Username.gameObject);

            loginSection.Section.SetActive(panelActive == LoginPanelName.Login);
            // Returns early unless the login section was just activated.
            FocusLoginInput();

            passwordRecoverySection.ActivateSection(panelActive == LoginPanelName.ResetPassword);

            verifyAccountSection.ActivateSection(panelActive == LoginPanelName.VerifyAccount);

            // Recorded before the back button check so GetPreviousPanel reads the new panel.
            _lastPanel = panelActive;

            if (backButton)
            {
                var prevPanel = GetPreviousPanel();
                backButton.interactable = prevPanel != null;
            }
        }

        private void SwapToPreviousPanel()
        {
            var prevPanel = GetPreviousPanel();
            if (prevPanel is null) return;
            SwapPanels(prevPanel.Value);
        }

        /// <summary>
        /// Login goes back to the chooser when it exists; Register, ResetPassword and VerifyAccount
        /// go back to Login; the chooser has no back target, and null disables the back button.
        /// </summary>
        private LoginPanelName? GetPreviousPanel()
        {
            switch (_lastPanel)
            {
                case LoginPanelName.Login:
                    return selectAccountSection.Section == null ? null : LoginPanelName.SelectAccountType;
                case LoginPanelName.Register:
                    return LoginPanelName.Login;
                case LoginPanelName.ResetPassword:
                    return LoginPanelName.Login;
                case LoginPanelName.SelectAccountType:
                    return null;
                case LoginPanelName.VerifyAccount:
                    return LoginPanelName.Login;
                default:
                    throw new ArgumentOutOfRangeException(nameof(_lastPanel), _lastPanel, null);
            }
        }
        // === End Panels === //
    }
}
