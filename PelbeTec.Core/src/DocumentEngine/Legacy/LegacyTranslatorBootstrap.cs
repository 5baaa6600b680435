using System.Runtime.CompilerServices;
using PelbeTec.Core.Services;

namespace PelbeTec.Core.DocumentEngine.Legacy;

/// <summary>Install LanguageData as the legacy engine's translator exactly
/// once, on any first use of the legacy surface. <see cref="ModuleInitializerAttribute"/>
/// runs before any managed type in this module is touched, so no legacy
/// method ever observes the unwired LegacyShims.Translator.</summary>
internal static class LegacyTranslatorBootstrap
{
    /// <summary>
    /// This runs once when the module loads, before any legacy code can read the translator.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        // The lang argument is ignored. A missing key or a null LanguageData.Instance falls back
        // to the key text itself.
        LegacyShims.Translator = (key, lang) => LanguageData.Instance?.Get(key, key) ?? key;
    }
}
