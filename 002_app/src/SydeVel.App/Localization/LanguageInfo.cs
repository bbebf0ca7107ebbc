/*
 * Immutable pairing of a language code with its display name.
 */
namespace SydeVel.App.Localization;

public sealed record LanguageInfo(string Code, string Name);
