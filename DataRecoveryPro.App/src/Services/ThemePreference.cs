namespace DataRecoveryPro.App.Services;

/// <summary>The colour scheme the user chose: one of the two, or whichever Windows uses.</summary>
public enum ThemePreference
{
    System,
    Light,
    Dark,
}
