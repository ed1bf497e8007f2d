// Scene 1, Login: what the scene file holds. LoginManager with every section it serializes: the
// licence agreement, the account-type choice, login, register, verify account (VerificationCodeSection),
// password recovery (PasswordRecoverySection) and the back button.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValdeDor.Common.Manager.Login;

namespace ValdeDor.Start.Scenes
{
    /// <summary>
    /// Builds the Login scene's UI in code. Each panel's controls are created under that panel, and
    /// every panel except the account-type choice and the licence agreement starts hidden. The
    /// controls are then handed by field name to LoginManager and to the two section components.
    /// Order matters here: every control must exist before the manager's sections are built, and
    /// the licence panel is created after the other panels and the Back button so that, as the last
    /// sibling, it draws over them.
    /// </summary>
    public static class LoginScene
    {
        /// <summary>
        /// The text the agreement's scroll view shows; nothing in this method reads it except the
        /// Ui.Scroll call below.
        /// </summary>
        const string LicenceText =
            "End User Licence Agreement. By using the Builder you agree to the terms of use of the platform " +
            "and its content. Scroll to the end of the agreement to accept it.";

        /// <summary>
        /// BuildSettings registers this method as the "Login" scene's builder. It only creates
        /// objects and keeps no state of its own, so each call builds a fresh, separate set of
        /// them.
        /// </summary>
        public static void Build()
        {
            // Every panel and the Back button are parented to this canvas; their order as children
            // decides which one draws on top.
            Transform canvas = Ui.Canvas("LoginCanvas");

            // Account type: the first panel (guest entry is on, so Back leads here from Login).
            GameObject accountType = Ui.Panel(canvas, "SelectAccountType");
            // No listeners are added to these two buttons here; they are passed to the
            // SelectAccountTypeSection below, which is where they get their work.
            Button goToLogin = Ui.Button(accountType.transform, "AccountLogin", "Sign in with your account");
            Button guest = Ui.Button(accountType.transform, "Guest", "Continue as guest");

            GameObject login = Ui.Panel(canvas, "Login");
            TMP_InputField loginUsername = Ui.Input(login.transform, "Username");
            TMP_InputField loginPassword = Ui.Input(login.transform, "Password", true);
            Toggle rememberMe = Ui.Toggle(login.transform, "RememberMe", "Remember me");
            TextMeshProUGUI loginMessage = Ui.Label(login.transform, "Message");
            Button loginButton = Ui.Button(login.transform, "LoginButton", "Log in");
            Button openRegister = Ui.Button(login.transform, "Register", "Create an account");
            Button openRecovery = Ui.Button(login.transform, "ForgotPassword", "Forgot password?");
            // Hidden at start; after this method, only the account-type panel and the licence
            // panel stay active.
            login.SetActive(false);

            GameObject register = Ui.Panel(canvas, "Register");
            TMP_InputField registerUsername = Ui.Input(register.transform, "Username");
            TMP_InputField registerPassword = Ui.Input(register.transform, "Password", true);
            TMP_InputField confirmPassword = Ui.Input(register.transform, "ConfirmPassword", true);
            TextMeshProUGUI registerMessage = Ui.Label(register.transform, "Message");
            Button registerButton = Ui.Button(register.transform, "RegisterButton", "Register");
            Button registerToLogin = Ui.Button(register.transform, "ReturnToLogin", "Back to log in");
            register.SetActive(false);

            GameObject verify = Ui.Panel(canvas, "VerifyAccount");
            var verifySection = verify.AddComponent<VerificationCodeSection>();
            Ui.Set(verifySection, "usernameInput", Ui.Input(verify.transform, "Username"));
            Ui.Set(verifySection, "verificationCodeInput", Ui.Input(verify.transform, "Code"));
            Button check = Ui.Button(verify.transform, "Verify", "Verify");
            // Starts disabled, as do send and verifyCode below. Nothing in this method enables
            // them again, so that is left to the section components they are handed to.
            check.interactable = false;
            Ui.Set(verifySection, "checkVerificationButton", check);
            Ui.Set(verifySection, "ErrorMessageLabel", Ui.Label(verify.transform, "Message"));
            Ui.Set(verifySection, "returnToLoginButton", Ui.Button(verify.transform, "ReturnToLogin", "Back to log in"));
            verify.SetActive(false);

            GameObject recovery = Ui.Panel(canvas, "PasswordRecovery");
            var recoverySection = recovery.AddComponent<PasswordRecoverySection>();
            Ui.Set(recoverySection, "emailInput", Ui.Input(recovery.transform, "Email"));
            Button send = Ui.Button(recovery.transform, "SendEmail", "Send recovery e-mail");
            send.interactable = false;
            Ui.Set(recoverySection, "sendResetEmailButton", send);
            // Nested inside the recovery panel, so hiding the recovery panel also hides both
            // steps. Each step is hidden as well, so recovery first shows only the e-mail field,
            // the send button and the message label.
            GameObject codeStep = Ui.Panel(recovery.transform, "VerifyCode");
            Ui.Set(recoverySection, "verifyCodeSection", codeStep);
            Ui.Set(recoverySection, "verificationCodeInput", Ui.Input(codeStep.transform, "Code"));
            Button verifyCode = Ui.Button(codeStep.transform, "VerifyCodeButton", "Verify code");
            verifyCode.interactable = false;
            Ui.Set(recoverySection, "verificationCodeButton", verifyCode);
            codeStep.SetActive(false);
            GameObject passwordStep = Ui.Panel(recovery.transform, "NewPassword");
            Ui.Set(recoverySection, "newPasswordSection", passwordStep);
            Ui.Set(recoverySection, "passwordInput", Ui.Input(passwordStep.transform, "Password", true));
            Ui.Set(recoverySection, "verifyPasswordInput", Ui.Input(passwordStep.transform, "ConfirmPassword", true));
            Ui.Set(recoverySection, "resetPasswordButton", Ui.Button(passwordStep.transform, "ResetPassword", "Reset password"));
            passwordStep.SetActive(false);
            Ui.Set(recoverySection, "errorMessageLabel", Ui.Label(recovery.transform, "Message"));
            Ui.Set(recoverySection, "returnToLoginButton", Ui.Button(recovery.transform, "ReturnToLogin", "Back to log in"));
            // Hidden here; the openRecovery listeners below are the only place in this method that
            // shows it.
            recovery.SetActive(false);

            // The button's persistent calls in the scene: open password recovery, hide the login panel.
            openRecovery.onClick.AddListener(() => recoverySection.ActivateSection(true));
            // UnityEvent runs its runtime listeners in the order they were added, so one click
            // shows recovery first and then hides login. Both listeners come on top of anything
            // LoginAuthSection attaches to the same button.
            openRecovery.onClick.AddListener(() => login.SetActive(false));

            // Parented to the canvas rather than to a panel, so showing or hiding panels does not
            // hide it. It starts disabled.
            Button back = Ui.Button(canvas, "Back", "Back");
            back.interactable = false;

            // The licence agreement lies over the other panels until it is accepted; Accept waits for
            // the agreement to be scrolled to its end.
            GameObject licence = Ui.Panel(canvas, "LicenseAgreement");
            ScrollRect agreement = Ui.Scroll(licence.transform, "Agreement", LicenceText, 2000f);
            Button accept = Ui.Button(licence.transform, "Accept", "Accept");
            accept.interactable = false;

            // Created on its own object outside the canvas, and only after every control it is
            // given already exists.
            var manager = new GameObject("LoginManager").AddComponent<LoginManager>();
            // Each Ui.Section call takes LoginManager's type, a class name and name/value pairs.
            // The pair names must match that class's serialized fields, and the result is stored
            // in the manager field named first.
            Ui.Set(manager, "licenseAgreementSection", Ui.Section(typeof(LoginManager), "LicenseAgreementSection",
                ("Section", licence), ("ScrollRect", agreement), ("AcceptButton", accept)));
            Ui.Set(manager, "selectAccountSection", Ui.Section(typeof(LoginManager), "SelectAccountTypeSection",
                ("Section", accountType), ("GoToAccountLogin", goToLogin), ("SignAsGuest", guest)));
            Ui.Set(manager, "loginSection", Ui.Section(typeof(LoginManager), "LoginAuthSection",
                ("Section", login), ("Username", loginUsername), ("Password", loginPassword), ("RememberMe", rememberMe),
                ("LoginMessageLabel", loginMessage), ("LoginButton", loginButton), ("OpenRegisterMenuButton", openRegister),
                ("OpenPasswordRecoveryButton", openRecovery)));
            Ui.Set(manager, "registerSection", Ui.Section(typeof(LoginManager), "RegisterAuthSection",
                ("Section", register), ("Username", registerUsername), ("Password", registerPassword),
                ("ConfirmPassword", confirmPassword), ("RegisterMessageLabel", registerMessage),
                ("RegisterButton", registerButton), ("ReturnToLoginButton", registerToLogin)));
            // The verify and recovery sections are components on their own panels and are passed
            // directly, unlike the sections built with Ui.Section above.
            Ui.Set(manager, "verifyAccountSection", verifySection);
            Ui.Set(manager, "passwordRecoverySection", recoverySection);
            Ui.Set(manager, "backButton", back);
        }
    }
}
