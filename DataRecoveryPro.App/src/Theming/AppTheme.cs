namespace DataRecoveryPro.App.Theming;

/// <summary>The colour scheme in force.</summary>
public enum AppTheme
{
    Light,
    Dark,
}
