using System.Net;

namespace GamblingBlocker.Core;

/// <summary>Die Blockseite: eine eigenständige HTML-Seite im dunklen Stil mit rotem Akzent.</summary>
public static class BlockedPageHtml
{
    /// <param name="language">null = effektive Sprache.</param>
    public static string Render(string host, string? language)
    {
        string lang = language ?? Localization.ReadEffectiveLanguage();
        // A key missing in the chosen language falls back to English, then to the key itself.
        string T(string key, params object[] args) => Localization.Translate(lang, key, args);
        // Only the host is HTML-encoded. Translated texts are inserted as they are and may contain
        // markup; the format text receives the encoded host already wrapped in strong.
        string hostHtml = "<strong>" + WebUtility.HtmlEncode(host) + "</strong>";
        // This is a verbatim interpolated string, so CSS braces and attribute quotes have to be
        // doubled.
        return $@"<!DOCTYPE html>
<html lang=""{lang}"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>{T("blockedPageTitle")}</title>
<style>
body {{ margin: 0; min-height: 100vh; display: flex; align-items: center; justify-content: center; background: #16181c; color: #eeeeee; font-family: 'Segoe UI', sans-serif; }}
.card {{ background: #22252b; border-top: 4px solid #d64545; border-radius: 8px; padding: 32px 40px; max-width: 560px; }}
h1 {{ color: #d64545; margin-top: 0; }}
p {{ color: #9aa0a6; line-height: 1.5; }}
strong {{ color: #eeeeee; }}
</style>
</head>
<body>
<div class=""card"">
<h1>{T("blockedPageHeading")}</h1>
<p>{T("blockedPageTextFormat", hostHtml)}</p>
<p>{T("blockedPageHint")}</p>
</div>
</body>
</html>";
    }
}
