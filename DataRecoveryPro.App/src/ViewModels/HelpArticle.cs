/*
 * Immutable help entry pairing a category, title and body text.
 */
namespace DataRecoveryPro.App.ViewModels;

public sealed record HelpArticle(string Category, string Title, string Body);
