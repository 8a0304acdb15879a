/*
 * Obtains the local license key status as XML text from the native core.dll and maps it into an
 * immutable object. Read chains ReadText and Parse. ReadText calls the native export with a buffer
 * and retries once with a larger buffer when the returned size does not fit. Parse follows nested
 * elements through Block and converts values with helpers that return null for missing, blank or
 * unparseable text. Any status attribute that is absent becomes -1. DecisiveStatus and IsLocal are
 * computed each time they are read, from the stored values.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Hi.Licenses;

public sealed class SentinelKeyInfo
{
    /// <summary>
    /// Size in bytes of the first buffer passed to the native call.
    /// </summary>
    private const int InitialBufferSize = 16384;     //初始读取缓冲区
    public AuthFeature? Feature               { get; init; }
    public int          HiApiStatus           { get; init; }
    public int          SubstituteStatus      { get; init; }
    /// <summary>
    /// Returns null whenever Feature is set, which Parse does only for Linux or Community.
    /// Otherwise negative statuses, including the -1 default for a missing attribute, are passed to
    /// MainLicenseStatus.Decisive as null. For example, HiApiStatus -1 and SubstituteStatus 0
    /// become Decisive(null, 0).
    /// </summary>
    public int? DecisiveStatus
    {
        get
        {
            if (Feature != null)
                return null;

            return MainLicenseStatus.Decisive(NonNegative(HiApiStatus),
                                                    NonNegative(SubstituteStatus));
        }
    }
    public int          KeyInfoStatus         { get; init; }
    public int          SeatsInfoStatus       { get; init; }
    public int          ManagerInfoStatus     { get; init; }
    public int          AdvancedPhysicsInfoStatus { get; init; }
    public string       KeyId                 { get; init; }
    public string       KeyType               { get; init; }
    public string       LicenseType           { get; init; }
    public DateTime?    ExpiresUtc            { get; init; }
    public int?         ExecutionsLeft        { get; init; }
    public bool?        Network               { get; init; }
    public int?         Seats                 { get; init; }
    public bool         AdvancedPhysics       { get; init; }
    public string       AdvancedPhysicsLicenseType { get; init; }
    public bool         AdvancedPhysicsExpired { get; init; }
    public DateTime?    AdvancedPhysicsExpiresUtc { get; init; }
    public string       ServerHost            { get; init; }
    public string       ServerAddress         { get; init; }
    public bool IsLocal =>
        IPAddress.TryParse(ServerAddress, out var addr)
            ? IPAddress.IsLoopback(addr)
            : string.Equals(ServerHost, dw.eo.aA(), StringComparison.OrdinalIgnoreCase);


    /// <summary>
    /// The return value is treated as a byte count. A negative result is treated as failure.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "locker__main_license_info")]
    private static extern int ReadMainLicenseInfo(byte[] p0, int p1);

    /// <summary>
    /// 拉取本机密钥实时状态；core.dll 缺失或格式不可用时返回 null。
    /// </summary>
    public static SentinelKeyInfo Read()
    {
        return Parse(ReadText());
    }

    /// <summary>读取 core.dll 返回的 XML 原文；不可用时返回 null。</summary>
    public static string ReadText()
    {
        // Only a missing DLL or a missing entry point is turned into null. Any other exception
        // thrown by the call propagates to the caller.
        try
        {
            var buf = new byte[InitialBufferSize];
            int need = ReadMainLicenseInfo(buf, buf.Length);

            // A result that fills the whole buffer means it did not fit. For example, a return of
            // 20000 leads to a 20001-byte buffer and one more call.
            if (need >= buf.Length)                  //缓冲区不足：按返回值重试
            {
                buf  = new byte[need + 1];
                need = ReadMainLicenseInfo(buf, buf.Length);
            }
            // The count must be strictly smaller than the buffer length, so a second oversize
            // result, or a negative one, yields null with no further retry.
            if (need < 0 || need >= buf.Length)
                return null;

            // Decodes exactly the reported number of bytes as UTF-8.
            return Encoding.UTF8.GetString(buf, 0, need);
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
    }

    /// <summary>将返回的 XML 解析为域模型；格式不可用时返回 null。</summary>
    public static SentinelKeyInfo Parse(string text)
    {
        // Null or empty text, malformed XML and a root element with an unexpected name all return
        // null rather than throwing.
        if (string.IsNullOrEmpty(text)) return null;

        XElement root;
        try { root = XElement.Parse(text); }
        catch (XmlException) { return null; }

        if (root.Name.LocalName != dw.eo.aa()) return null;

        // A missing or unparseable feature attribute counts as 0, which matches neither accepted
        // feature, so Feature ends up null.
        int feature    = ParseInt(root.Attribute(dw.eo.aB())?.Value) ?? 0;
        // Every level is reached with ?., so a missing block at any depth leaves the variable null
        // instead of throwing.
        var keyBlock   = Block(root, dw.eo.ab())?.Element(dw.eo.aC());
        var keyData    = keyBlock?.Element(dw.eo.aB())?.Element(dw.eo.ac());
        var seatsBlock = Block(root, dw.eo.aD())?.Element(dw.eo.aB());
        var serverData = Block(root, dw.eo.ad())?.Element(dw.eo.aE());
        var mgrBlock   = Block(root, dw.eo.ae())?.Element(dw.eo.aC())?.Element(dw.eo.aB());
        var mgrData    = mgrBlock?.Element(dw.eo.ac());
        var ltCode     = Text(keyData?.Element(dw.eo.aF())?.Value);
        var expUtc     = ExpiresFrom(ltCode, keyData);
        var mgrLtCode  = Text(mgrData?.Element(dw.eo.aF())?.Value);
        // Null when the seats block or its attribute is absent. Otherwise true only if one of the
        // comma-separated tokens, once trimmed, equals dw.eo.Cl().
        var network    = seatsBlock?.Attribute(dw.eo.af())?.Value
                                        .Split(',')
                                        .Any(t => t.Trim() == dw.eo.Cl());
        // ExecutionsLeft is set only when the license type matches dw.eo.aK() and both counts
        // parse. Their difference is clamped at zero, so 10 and 3 give 7 while 10 and 12 give 0.
        // Seats is read only when Network is true. AdvancedPhysicsExpiresUtc is the earlier of the
        // manager expiry and the key expiry; when the manager type equals dw.eo.am(), the key
        // expiry alone is used.
        var info = new SentinelKeyInfo
        {
            Feature          = feature is (int)AuthFeature.Linux or
                                          (int)AuthFeature.Community
                                    ? (AuthFeature?)feature
                                    : null,
            HiApiStatus           = ParseInt(root.Attribute(dw.eo.aG())?.Value) ?? -1,
            SubstituteStatus      = ParseInt(root.Attribute(dw.eo.ag())?.Value) ?? -1,
            KeyInfoStatus         = ParseInt(root.Attribute(dw.eo.aH())?.Value) ?? -1,
            SeatsInfoStatus       = ParseInt(root.Attribute(dw.eo.ah())?.Value) ?? -1,
            ManagerInfoStatus     = ParseInt(root.Attribute(dw.eo.aI())?.Value) ?? -1,
            AdvancedPhysicsInfoStatus = ParseInt(root.Attribute(dw.eo.ai())?.Value) ?? -1,
            KeyId                 = Text(keyBlock?.Attribute(dw.eo.aJ())?.Value),
            KeyType               = Text(keyBlock?.Attribute(dw.eo.aj())?.Value),
            LicenseType           = ltCode,
            ExpiresUtc            = expUtc,
            ExecutionsLeft        = ltCode == dw.eo.aK()
                                      && ParseInt(keyData.Element(dw.eo.ak())?.Value) is int p
                                      && ParseInt(keyData.Element(dw.eo.aL())?.Value) is int u
                                        ? System.Math.Max(0, p - u)
                                        : (int?)null,
            Network               = network,
            Seats                 = network == true
                                        ? ParseInt(seatsBlock.Attribute(dw.eo.aD())?.Value)
                                        : null,
            AdvancedPhysics       = mgrBlock != null,
            AdvancedPhysicsLicenseType = mgrLtCode,
            AdvancedPhysicsExpired = mgrBlock?.Attribute(dw.eo.al())?.Value == dw.eo.aM(),
            AdvancedPhysicsExpiresUtc = mgrBlock != null
                                        ? Earliest(mgrLtCode == dw.eo.am()
                                                ? null
                                                : ExpiresFrom(mgrLtCode, mgrData), expUtc)
                                        : null,
            ServerHost            = Text(serverData?.Attribute(dw.eo.aN())?.Value),
            ServerAddress         = Text(serverData?.Attribute(dw.eo.an())?.Value)
        };
        return info;
    }

    /// <summary>
    /// Returns the child named dw.eo.aO() under the named child, or null if either one is missing.
    /// </summary>
    static XElement Block(XElement info, string block)
    {
        return info.Element(block)?.Element(dw.eo.aO());
    }

    /// <summary>
    /// Supports two expiry schemes. Type dw.eo.ao() reads a single Unix-seconds value. Types
    /// dw.eo.ap() and dw.eo.aQ() add an offset to a start time, and the start must be positive: a
    /// start of 1000 and an offset of 500 give 1500 seconds. Any other type, or absent data, yields
    /// null.
    /// </summary>
    static DateTime? ExpiresFrom(string type, XElement kdata)
    {
        if (kdata == null)
            return null;
        if (type == dw.eo.ao())
            return FromUnixSeconds(ParseLong(Text(kdata.Element(dw.eo.aP())?.Value)));
        if ((type == dw.eo.ap() ||
             type == dw.eo.aQ()) &&
             ParseLong(Text(kdata.Element(dw.eo.aq())?.Value)) is long t &&
             t > 0 &&
             ParseLong(Text(kdata.Element(dw.eo.aR())?.Value)) is long of)
            return FromUnixSeconds(t+of);
        return null;
    }
    /// <summary>
    /// Null on one side returns the other side, so a date is lost only when both are null.
    /// </summary>
    static DateTime? Earliest(DateTime? l, DateTime? r)
    {
        if (l == null) return r;
        if (r == null) return l;
        return l < r ? l : r;
    }
    /// <summary>
    /// Rejects null, zero, negative values and values past the largest representable
    /// DateTimeOffset. This check keeps FromUnixTimeSeconds from throwing on out-of-range input.
    /// </summary>
    static DateTime? FromUnixSeconds(long? utc)
    {
        if (utc is not > 0 || utc > DateTimeOffset.MaxValue.ToUnixTimeSeconds())
            return null;
        return DateTimeOffset.FromUnixTimeSeconds(utc.Value).UtcDateTime;
    }
    static int? NonNegative(int i)
    {
        return i < 0 ? null : i;
    }
    /// <summary>
    /// Trimming is needed because AllowLeadingSign on its own rejects surrounding whitespace. The
    /// invariant culture keeps parsing independent of the machine's locale.
    /// </summary>
    static int? ParseInt(string s)
    {
        return int.TryParse(s?.Trim(), NumberStyles.AllowLeadingSign,
                            CultureInfo.InvariantCulture, out var v) ? v : null;
    }
    static long? ParseLong(string s)
    {
        return long.TryParse(s?.Trim(), NumberStyles.AllowLeadingSign,
                             CultureInfo.InvariantCulture, out var v) ? v : null;
    }
    /// <summary>
    /// Maps blank or whitespace-only values to null, so callers check only for null and get trimmed
    /// text otherwise.
    /// </summary>
    static string Text(string s)
    {
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
