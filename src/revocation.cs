using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Media.Animation;

namespace Zenvetor {
/// Revoked purchases, by serial. A refund or a chargeback lands on the published list, and a
/// serial on this list stops unlocking. If the list can't be fetched, the last good answer
/// stays in force.
public static class Revocation {
    const string ListUrl = "https://updates.example/revoked.json";
    const int RefreshHours = 24;

    /// Called from a background thread at launch. Silent on any failure — offline, timeout,
    /// 404 — and the last good answer stays in force.
    public static bool Refresh(Settings s, bool force) {
        if (s == null) return false;
        if (!force && !IsDue(s.revokedChecked)) return false;
        List<string> got = Fetch();
        if (got == null) return false;
        s.revokedSerials = got;
        s.revokedChecked = DateTime.UtcNow.ToString("o");
        return true;           // caller saves on the UI thread
    }

    public static bool IsRevokedSerial(Settings s, string serial) {
        if (s == null || s.revokedSerials == null || string.IsNullOrEmpty(serial)) return false;
        foreach (string r in s.revokedSerials)
            if (string.Equals(r, serial, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    static bool IsDue(string iso) {
        if (string.IsNullOrEmpty(iso)) return true;
        try {
            DateTime then = DateTime.Parse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
            double h = (DateTime.UtcNow - then).TotalHours;
            return h >= RefreshHours || h < 0;        // long overdue, or clock jumped back
        } catch (Exception) { return true; }
    }

    static List<string> Fetch() {
        try {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ListUrl);
            req.Method = "GET";
            req.Timeout = 12000;
            req.ReadWriteTimeout = 12000;
            req.UserAgent = "Zenvetor";
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) {
                if ((int)res.StatusCode < 200 || (int)res.StatusCode > 299) return null;
                using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) {
                    string json = r.ReadToEnd();
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    var o = js.DeserializeObject(json) as Dictionary<string, object>;
                    if (o == null || !o.ContainsKey("serials")) return null;
                    var arr = o["serials"] as object[];
                    if (arr == null) return null;
                    var list = new List<string>();
                    foreach (object v in arr) {
                        string s = Convert.ToString(v);
                        if (!string.IsNullOrEmpty(s)) list.Add(s.Trim().ToUpperInvariant());
                    }
                    return list;
                }
            }
        } catch (Exception) { return null; }
    }
}
}
