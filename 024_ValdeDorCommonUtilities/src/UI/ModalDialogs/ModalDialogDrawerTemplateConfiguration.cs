namespace ValdeDor.Common.Utilities.UI.ModalDialogs
{
  /// <summary>
  /// The dialog template a call asks for; ModalDialogManager shows it as the matching
  /// <see cref="ModalDialogManager.DialogButtonType"/>.
  /// </summary>
  public enum ModalDialogDrawerTemplateConfiguration
  {
    Default,
    Toast
  }
}
