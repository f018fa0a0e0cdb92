/*
 * Maps engine log lines to a customer-facing diagnosis (title, action, stable code) by matching
 * them against an ordered table of case-insensitive regular expressions. Explain runs Scan twice
 * over the same lines: first with only the rules marked definitive, then with all rules. Each pass
 * walks the lines from last to first and, within a line, tries the rules in table order. When no
 * rule matches, Generic supplies canned text for a code the caller gives. The rule table is built
 * once and only read afterwards.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ElnoVia.Services;

/// <summary>
/// Turns a raw engine failure line into the ONE sentence a customer can act on,
/// in Persian, together with what to do about it and a stable machine code.
///
/// Pure and side-effect free on purpose. Order matters — the first match wins,
/// so the specific causes sit above the generic ones they would otherwise be
/// swallowed by.
/// </summary>
public static class TunnelDiagnosis
{
    /// <summary>
    /// Array order breaks ties within one line: a line that matches several patterns gets the
    /// earliest rule. A line with "MISSING: " followed by the driver name matches both the
    /// driver_blocked pattern and the bare "MISSING: " pattern, so files_missing sits after
    /// driver_blocked to stay the fallback. The two exit-IP rules differ only in whether the quoted
    /// value after "got" is empty or not.
    /// </summary>
    private static readonly Rule[] Rules =
    [
        // --- authentication and subscription ---
        R(@"AUTH-REJECTED|authentication error|authentication failed|auth failed|401 Unauthorized|server rejected|HTTP status code: (401|403|405)",
            "نام کاربری یا رمز شما پذیرفته نشد", "اشتراک شما ممکن است تمام شده باشد. از برنامه خارج شوید و دوباره وارد شوید.", "auth_rejected",
            definitive: true),
        R(@"traffic quota exceeded|quota exhausted|subscription (expired|empty)|out of data",
            "حجم اشتراک شما تمام شده است", "برای ادامهٔ بازی، از پنل کاربری حجم جدید تهیه کنید.", "quota_empty", definitive: true),

        // --- network the customer controls ---
        R(@"no route to host|network is unreachable|connection refused|could not resolve|dial udp .*: (i/o timeout|refused)",
            "سرور در دسترس نیست", "اینترنت خود را بررسی کنید و چند دقیقه دیگر دوباره تلاش کنید.", "server_unreachable"),
        R(@"EXIT-UNREACHABLE|last failure: exit IP verification failed \(got ''\)", "سرور خروجی پاسخ نمی\u200Cدهد",
            "اتصال به سرور برقرار شد اما مسیر خروجی جواب نداد و برای امنیت شما هیچ ترافیکی منتقل نشد. یک دقیقه صبر کنید و دوباره «اتصال» را بزنید.",
            "exit_unreachable"),
        R(@"EXIT IP MISMATCH|last failure: exit IP verification failed \(got '[^']+'\)", "سرور خروجی با تنظیمات یکی نیست",
            "مسیر خروجی با تنظیمات برنامه مطابقت ندارد و برای امنیت شما هیچ ترافیکی منتقل نشد. برنامه را ببندید و دوباره باز کنید؛ اگر تکرار شد با پشتیبانی تماس بگیرید.",
            "exit_mismatch"),
        R(@"no transport could establish a verified tunnel", "شبکهٔ شما اجازهٔ اتصال نداد",
            "هر دو مسیر بسته است. با اینترنت دیگری (مثلاً هات\u200Cاسپات گوشی) امتحان کنید.", "all_transports_failed"),
        R(@"UDP-BLOCKED", "شبکهٔ شما مسیر اصلی بازی را بسته است",
            "برنامه خودش مسیر جایگزین را امتحان می\u200Cکند؛ اگر وصل نشد با اینترنت دیگری تلاش کنید.", "udp_blocked"),
        R(@"QUIC handshake .*(timed out|timeout)|A VPN is still in the path",
            "اتصال به سرور برقرار نشد", "اگر VPN روشن است آن را قطع کنید و دوباره وصل شوید.", "handshake_timeout"),
        R(@"Disconnect the VPN|VPN still connected", "یک VPN فعال مسیر را گرفته است",
            "VPN را کامل قطع کنید، سپس دوباره «اتصال» را بزنید.", "vpn_active"),

        // --- the console ---
        R(@"CONSOLE IS NOT USING THIS PC AS ITS GATEWAY", "کنسول از این کامپیوتر به عنوان درگاه استفاده نمی\u200Cکند",
            "در تنظیمات شبکهٔ کنسول، Gateway را روی آی\u200Cپی این کامپیوتر و DNS را روی ۶.۶.۶.۶ بگذارید.", "wrong_gateway"),
        R(@"console said NOTHING|Wake it and rerun", "کنسول روشن نیست یا پاسخ نمی\u200Cدهد",
            "کنسول را روشن کنید و مطمئن شوید با کابل به همان مودم یا سوییچ وصل است.", "console_asleep"),
        R(@"symmetric NAT by construction|NAT Type 3", "نوع NAT مناسب بازی آنلاین نیست",
            "این مسیر برای بازی آنلاین امن نیست و اتصال انجام نشد. لطفاً با پشتیبانی تماس بگیرید.",
            "nat_symmetric"),
        R(@"Both UDP paths failed|UDP cannot be carried", "مسیر بازی (UDP) برقرار نشد",
            "یک بار دیگر تلاش کنید. اگر تکرار شد، آنتی\u200Cویروس یا فایروال را موقتاً غیرفعال کنید.", "udp_failed"),
        R(@"DNS over the tunnel is not healthy", "سرویس نام\u200Cها (DNS) از داخل تونل پاسخ نداد",
            "چند دقیقه دیگر دوباره تلاش کنید. DNS کنسول باید ۶.۶.۶.۶ باشد.", "dns_unhealthy"),

        // --- machine, filesystem, permission ---
        R(@"error 5 = not elevated|Access is denied|requires elevation", "دسترسی مدیر (Administrator) داده نشد",
            "برنامه را ببندید و روی آیکن آن راست\u200Cکلیک کنید و «Run as administrator» را بزنید.", "not_elevated", definitive: true),
        R(@"error 2 = WinDivert|WinDivert.*(missing|could not|failed)|MISSING: .*WinDivert", "درایور شبکهٔ برنامه بارگذاری نشد",
            "به احتمال زیاد آنتی\u200Cویروس فایل\u200Cهای برنامه را قرنطینه کرده است. ElnoVia را در آنتی\u200Cویروس مجاز (Exclude) کنید و دوباره نصب کنید.", "driver_blocked", definitive: true),
        R(@"MISSING: ", "بخشی از فایل\u200Cهای برنامه پیدا نشد", "برنامه را دوباره نصب کنید.", "files_missing"),
        R(@"MSS clamp self-test FAILED", "بررسی داخلی برنامه ناموفق بود", "برنامه را ببندید و دوباره باز کنید. اگر تکرار شد، نسخهٔ جدید را نصب کنید.", "selftest_failed"),
        R(@"console IP equals PC IP", "آی\u200Cپی کنسول با آی\u200Cپی این کامپیوتر یکی است",
            "در تنظیمات کنسول یک آی\u200Cپی متفاوت (مثلاً انتهای رنج شبکه) وارد کنید.", "ip_conflict"),
        R(@"DEFAULT ROUTE (CHANGED|DIFFERS)", "شبکهٔ ویندوز در حین اتصال تغییر کرد",
            "اگر VPN را وسط کار وصل یا قطع کردید، آن را ثابت نگه دارید و دوباره تلاش کنید.", "route_changed"),
        R(@"could not enable forwarding", "ویندوز اجازهٔ عبور ترافیک را نداد", "برنامه را با دسترسی مدیر اجرا کنید و دوباره تلاش کنید.",
            "forwarding_failed"),
    ];

    /// <summary>
    /// Definitive marks causes that beat any non-definitive match on any line, even a newer one.
    /// Only auth_rejected, quota_empty, not_elevated and driver_blocked set it.
    /// </summary>
    private sealed record Rule(Regex Pattern, string Title, string Action, string Code, bool Definitive = false);

    /// <summary>
    /// Every pattern is compiled with IgnoreCase, so "access is denied" hits the same rule as
    /// "Access is denied". Compiled spends construction time once, during static initialization, to
    /// speed up the repeated matching.
    /// </summary>
    private static Rule R(string pattern, string title, string action, string code, bool definitive = false) =>
        new(new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled), title, action, code, definitive);

    /// <summary>
    /// Known codes keep their own code in the result. Any other value, including null or empty,
    /// falls to the default arm and reports "unknown" rather than echoing the input.
    /// </summary>
    public static Diagnosis Generic(string code)
    {
        return code switch
        {
            "no_exit"       => new Diagnosis("سرور خروجی تنظیم نشده است", "برنامه را ببندید و دوباره باز کنید تا تنظیمات به\u200Cروز شود.", code),
            "engine_missing"=> new Diagnosis("فایل\u200Cهای برنامه ناقص است", "برنامه را دوباره نصب کنید.", code),
            "no_network"    => new Diagnosis("شبکهٔ این کامپیوتر شناسایی نشد", "کابل شبکه را بررسی کنید و مطمئن شوید کامپیوتر به مودم وصل است.", code),
            "timeout"       => new Diagnosis("اتصال در زمان مقرر برقرار نشد", "یک بار دیگر «اتصال» را بزنید. اگر VPN روشن است ابتدا آن را قطع کنید.", code),
            "engine_exited" => new Diagnosis("موتور برنامه اجرا نشد", "برنامه را ببندید و با «Run as administrator» دوباره باز کنید.", code),
            "dropped"       => new Diagnosis("اتصال قطع شد", "در حال تلاش برای اتصال دوباره…", code),
            _               => new Diagnosis("اتصال برقرار نشد", "یک بار دیگر تلاش کنید. اگر تکرار شد با پشتیبانی تماس بگیرید.", "unknown"),
        };
    }

    /// <summary>
    /// <paramref name="recentLines"/> are the newest engine log lines. A definitive
    /// rule on any line wins first; otherwise the newest line that matches anything
    /// wins. With no match the generic text for <paramref name="fallbackCode"/> is used.
    /// </summary>
    public static Diagnosis Explain(IReadOnlyList<string> recentLines, string fallbackCode)
    {
        // For example, with lines ["Access is denied", "connection refused"], the newer line only
        // matches a non-definitive rule, so this pass returns not_elevated from the older line.
        var definitive = Scan(recentLines, definitiveOnly: true);
        if (definitive is not null) return definitive;
        // Without a definitive hit, ["connection refused", "UDP-BLOCKED"] yields udp_blocked from
        // the last, newest line. An empty list fails both passes and lands on
        // Generic(fallbackCode).
        return Scan(recentLines, definitiveOnly: false) ?? Generic(fallbackCode);
    }

    /// <summary>
    /// Returns null when no line matches, which Explain treats as "move on to the next stage."
    /// </summary>
    private static Diagnosis? Scan(IReadOnlyList<string> recentLines, bool definitiveOnly)
    {
        // Walks from the last element back, so the list's last entry is treated as the newest, and
        // the first hit ends the whole scan.
        for (var i = recentLines.Count - 1; i >= 0; i--)
        {
            var line = recentLines[i];
            // Null, empty or whitespace-only entries are skipped rather than matched.
            if (string.IsNullOrWhiteSpace(line)) continue;
            foreach (var rule in Rules)
            {
                // In the definitive pass, a line can still match a later definitive rule even if
                // an earlier non-definitive rule would have claimed it in the second pass.
                if (definitiveOnly && !rule.Definitive) continue;
                // A fresh Diagnosis is returned carrying only title, action and code; the Rule
                // record and its Definitive flag stay private to this class.
                if (rule.Pattern.IsMatch(line))
                    return new Diagnosis(rule.Title, rule.Action, rule.Code);
            }
        }
        return null;
    }
}

/// <summary>
/// The one customer sentence, what to do about it, and the stable machine code.
/// </summary>
public sealed record Diagnosis(string Title, string Action, string Code);
