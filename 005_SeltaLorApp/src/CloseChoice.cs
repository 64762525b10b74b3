namespace SeltaLor.App;

/// <summary>Answer of <see cref="CloseConfirmWindow"/>; closing the window without a button leaves Cancel.</summary>
public enum CloseChoice
{
    Cancel = 0,
    Save,
    DontSave
}
