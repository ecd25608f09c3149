using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Ralbenex.Oracle.Transport;

namespace Ralbenex.Oracle.Windows
{
    /// <summary>A peer this PC may connect to by invitation, pinned by its fingerprint.</summary>
    public sealed class TrustedDevice
    {
        public string Name;
        public string Pin;
    }

    /// <summary>The app's saved choices. Null SharedDisplayIds means no screens were chosen yet.</summary>
    public sealed class DeviceSettings
    {
        public List<TrustedDevice> Devices = new List<TrustedDevice>();
        public bool TrayNoticeSeen;
        public bool? AccessRequestsAllowed, AutomaticUpdateChecks, CloseToTray;
        public int DisplayQuality = (int)Transport.DisplayQuality.Balanced, UpdateMode, ViewerZoom;
        public long UpdateCatalogSequence;
        public string Gateway, OwnerCredential;
        public string[] SharedDisplayIds;

        internal void Validate()
        {
            if (Devices == null || Devices.Count > 32 || UpdateMode < 0 || UpdateMode > 2 || UpdateCatalogSequence < 0 || !Transport.ViewerZoom.Valid(ViewerZoom) ||
                DisplayQuality < 1 || DisplayQuality > 3 || (SharedDisplayIds != null && SharedDisplayIds.Length > 16))
                throw new InvalidDataException("Invalid saved settings.");
            foreach (var device in Devices)
                if (device == null || string.IsNullOrWhiteSpace(device.Name) || device.Name.Length > 64 || device.Pin != Identity.NormalizePin(device.Pin))
                    throw new InvalidDataException("Invalid saved device.");
        }
    }

    /// <summary>Settings protected for the current user, in the NativeUnattendedStore way.</summary>
    public sealed class DeviceStore
    {
        private const int Limit = 65536;
        private readonly string path;
        public DeviceStore(string directory) { Directory.CreateDirectory(directory); path = Path.Combine(directory, "device-settings.dpapi"); }
        /// <summary>Defaults when nothing was saved; a damaged file throws rather than resetting choices.</summary>
        public DeviceSettings Load() { var value = ProtectedJson.Load<DeviceSettings>(path, Limit, "Invalid saved data.") ?? new DeviceSettings(); value.Validate(); return value; }
        public void Save(DeviceSettings settings) { settings.Validate(); ProtectedJson.Save(path, settings, Limit, "Saved data exceeds bounds."); }
    }

    /// <summary>The account link of this PC, protected for the current user and bound to its pin.</summary>
    public sealed class NativeAccountStore
    {
        private const int Limit = 16384;
        private readonly string path, pin;
        public NativeAccountStore(string directory, string ownPin) { Directory.CreateDirectory(directory); pin = Identity.NormalizePin(ownPin); path = Path.Combine(directory, "account-link.dpapi"); }
        /// <summary>Null when no link is saved.</summary>
        public NativeAccountGrant Load() { var value = ProtectedJson.Load<NativeAccountGrant>(path, Limit, "Invalid saved data."); if (value != null) value.Validate(pin); return value; }
        public void Save(NativeAccountGrant grant) { grant.Validate(pin); ProtectedJson.Save(path, grant, Limit, "Saved data exceeds bounds."); }
        public void Clear() { if (File.Exists(path)) File.Delete(path); }
    }

    /// <summary>JSON protected for the current user (DPAPI) in one file; the stores of this library keep their data this way.</summary>
    internal static class ProtectedJson
    {
        /// <summary>The size is checked before decrypting, the strict decoder throws on invalid UTF-8, and the plain bytes are cleared after use.</summary>
        public static T Load<T>(string path, int limit, string invalid) where T : class
        {
            if (!File.Exists(path)) return null;
            if (new FileInfo(path).Length > limit) throw new InvalidDataException(invalid);
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            try {
                var value = new JavaScriptSerializer { MaxJsonLength = limit, RecursionLimit = 8 }.Deserialize<T>(new UTF8Encoding(false, true).GetString(bytes));
                if (value == null) throw new InvalidDataException(invalid);
                return value;
            } finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>Written to a temp file, flushed and swapped in, so a failed save keeps the old file.</summary>
        public static void Save(string path, object value, int limit, string tooLarge)
        {
            var plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
            byte[] protectedBytes;
            try { protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser); } finally { Array.Clear(plain, 0, plain.Length); }
            if (protectedBytes.Length > limit) throw new InvalidDataException(tooLarge);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(protectedBytes, 0, protectedBytes.Length); stream.Flush(true); }
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            } finally { Array.Clear(protectedBytes, 0, protectedBytes.Length); if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
