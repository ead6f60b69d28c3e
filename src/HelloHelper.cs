/*
 * Runs one Windows Hello (platform WebAuthn) operation, chosen by the first argument, through
 * webauthn.dll and reports it as one JSON line on stdout with a matching exit code. The
 * availability and cleanup commands call the library directly. Register and assert first create a
 * tiny owner window and a fresh random challenge, build the native request structs in unmanaged
 * memory, call the library and read back only what they need. Register hands out the credential ID
 * as hex, and callers pass that same hex back to assert or delete. Cleanup, registration and
 * assertion are all scoped to the single relying-party ID constant.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

/// <summary>
/// VaultBridge Windows Hello helper.
///
/// Thin P/Invoke wrapper over WebAuthN.dll.
///
/// Usage modes (first arg):
///   available                       -> {"ok":true,"available":true|false}
///   cleanup                         -> {"ok":true,"deleted":n,"failed":n}
///   register                        -> {"ok":true,"credId":"<hex>"}
///   assert  <credIdHex>             -> {"ok":true}
///   delete  <credIdHex>             -> {"ok":true} (also used as rollback)
///
/// Exit codes: 0 on success, 1 on failure, 2 on bad arguments. Failures print
/// the HRESULT in the "hr" field of the JSON output.
/// </summary>
internal static class HelloHelper
{
    const string DLL = "webauthn.dll";
    /// <summary>
    /// Relying-party ID for register, assert and cleanup, and the host of the client-data origin;
    /// credentials registered under one value are not matched by assert or listed by cleanup under
    /// another.
    /// </summary>
    const string RP_ID = "password-vault.local";

    // ---- user32 (tiny HWND so the "confirm with PIN" sheet has an owner) ----

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateWindowExW(uint ex, string cls, string name, uint style,
        int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);

    /// <summary>
    /// With a null name this returns the current executable's module handle, which is used as the
    /// window's instance.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr GetModuleHandleW(string name);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr h, int cmd);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr h);

    [DllImport("user32.dll")]
    static extern bool DestroyWindow(IntPtr h);

    // ------------------------- P/Invoke (webauthn.dll) -------------------------

    [DllImport(DLL)]
    static extern int WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable(out int available);

    /// <summary>
    /// Zero means success; any other value is an HRESULT that Main maps with ErrKind and Err. On
    /// success ppAttest must later be released with WebAuthNFreeCredentialAttestation.
    /// </summary>
    [DllImport(DLL)]
    static extern int WebAuthNAuthenticatorMakeCredential(IntPtr hwnd,
        ref RP rp, ref USER user, ref COSE_PARAMS algs, ref CLIENT_DATA cd,
        ref MAKE_OPTS opts, out IntPtr ppAttest);

    [DllImport(DLL)]
    static extern int WebAuthNAuthenticatorGetAssertion(IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPWStr)] string rpId,
        ref CLIENT_DATA cd, ref GET_OPTS opts, out IntPtr ppAssert);

    [DllImport(DLL)]
    static extern void WebAuthNFreeCredentialAttestation(IntPtr p);

    [DllImport(DLL)]
    static extern void WebAuthNFreeAssertion(IntPtr p);

    /// <summary>
    /// Takes the raw credential ID bytes as a length plus pointer, for both cleanup entries and the
    /// delete command.
    /// </summary>
    [DllImport(DLL)]
    static extern int WebAuthNDeletePlatformCredential(uint cbId, IntPtr pbId);

    /// <summary>
    /// On success the returned list must stay alive while its entries are read, then be released
    /// with WebAuthNFreePlatformCredentialList.
    /// </summary>
    [DllImport(DLL)]
    static extern int WebAuthNGetPlatformCredentialList(ref GET_CRED_OPTS opts, out IntPtr ppList);

    [DllImport(DLL)]
    static extern void WebAuthNFreePlatformCredentialList(IntPtr p);

    // ------------------------- helpers -------------------------

    static IntPtr Buf(byte[] b)
    {
        // Allocates exactly b.Length unmanaged bytes and copies b there, giving native structs a
        // pointer the GC will not move.
        var p = Marshal.AllocHGlobal(b.Length);
        Marshal.Copy(b, 0, p, b.Length);
        return p;
    }

    static byte[] Read(IntPtr p, uint n)
    {
        var b = new byte[n];
        // Copies out of native memory so the bytes stay usable after the native owner frees p.
        Marshal.Copy(p, b, 0, (int)n);
        return b;
    }

    /// <summary>
    /// Lowercase hex with no separators, e.g. {0xAB, 0x01} -&gt; "ab01"; Unhex reverses it.
    /// </summary>
    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

    static byte[] Unhex(string s)
    {
        // Null or odd length throws ArgumentException, and a non-hex pair makes Convert.ToByte
        // throw; the caller turns both into bad_args. "abc" throws, and "" yields an empty array.
        if (s == null || s.Length % 2 != 0) throw new ArgumentException("bad hex");
        var b = new byte[s.Length / 2];
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
        return b;
    }

    static string B64Url(byte[] b)
    {
        // Base64url without padding, e.g. {0xFB, 0xFF} -> "+/8=" -> "-_8".
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// hr is formatted as eight uppercase hex digits of its bits: 0 gives "0x00000000",
    /// unchecked((int)0x80090011) gives "0x80090011". kind is inserted without escaping, and every
    /// caller passes a fixed word.
    /// </summary>
    static string Err(string kind, int hr) { return "{\"ok\":false,\"error\":\"" + kind + "\",\"hr\":\"0x" + hr.ToString("X8") + "\"}"; }

    static string ErrKind(int hr)
    {
        // Only these two codes get their own kind; every other value, including 0, becomes
        // "failed", so callers use this only after seeing a nonzero hr.
        if (hr == unchecked((int)0x800704C7)) return "cancelled";
        if (hr == unchecked((int)0x80090011)) return "not_found";
        return "failed";
    }

    static CLIENT_DATA ClientData(string type, byte[] challenge)
    {
        var json = System.Text.Encoding.UTF8.GetBytes(
            "{\"type\":\"" + type + "\",\"challenge\":\"" + B64Url(challenge) +
            "\",\"origin\":\"https://" + RP_ID + "\"}");
        return new CLIENT_DATA
        {
            v = 1, cb = (uint)json.Length, pb = Buf(json), hashAlg = "SHA-256",
        };
    }

    // ------------------------- structs (WEBAUTHN.h ABI) -------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RP { public uint v; public string id; public string name; public string icon; }

    /// <summary>
    /// These structs mirror the native header field by field, so their order and widths must not
    /// change; with CharSet.Unicode each string field marshals as a UTF-16 string pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct USER { public uint v; public uint cbId; public IntPtr pbId; public string name; public string icon; public string display; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CLIENT_DATA { public uint v; public uint cb; public IntPtr pb; public string hashAlg; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct COSE_PARAM { public uint v; public string type; public int alg; }

    /// <summary>
    /// Count plus a pointer to a contiguous native array of COSE_PARAM, filled in by the register
    /// branch.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct COSE_PARAMS { public uint n; public IntPtr p; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CREDENTIAL { public uint v; public uint cbId; public IntPtr pbId; public string type; }

    [StructLayout(LayoutKind.Sequential)]
    struct CREDENTIALS { public uint n; public IntPtr p; }

    [StructLayout(LayoutKind.Sequential)]
    struct EXTENSIONS { public uint n; public IntPtr p; }

    /// <summary>
    /// Without a StructLayout attribute a C# struct is still sequential; because no CharSet is set
    /// here, u2fAppId needs its explicit LPWStr.
    /// </summary>
    struct GET_OPTS
    {
        public uint v; public uint timeout; public CREDENTIALS allow; public EXTENSIONS ext;
        public uint attachment; public uint uv; public uint flags;
        [MarshalAs(UnmanagedType.LPWStr)] public string u2fAppId; public IntPtr pbU2fAppId; public IntPtr cancellableId;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MAKE_OPTS
    {
        /// <summary>
        /// Register leaves exclude and ext zeroed, so no exclusion list and no extensions are
        /// passed.
        /// </summary>
        public uint v; public uint timeout; public CREDENTIALS exclude; public EXTENSIONS ext;
        public uint attachment; public uint requireResidentKey; public uint uv; public uint attestation;
        public uint flags; public IntPtr cancellableId;
    }

    // First portion of WEBAUTHN_CREDENTIAL_ATTESTATION, up to the credential ID.
    [StructLayout(LayoutKind.Sequential)]
    struct ATTEST_PREFIX
    {
        /// <summary>
        /// PtrToStructure reads only this prefix of the native attestation; each earlier field must
        /// keep its native size and order, or cbCredId and pbCredId are read from the wrong
        /// offsets.
        /// </summary>
        public uint v;
        [MarshalAs(UnmanagedType.LPWStr)] public string format;
        public uint cbAuth; public IntPtr pbAuth;
        public uint cbAtt; public IntPtr pbAtt;
        public uint decodeType; public IntPtr pvDecode;
        public uint cbAttObj; public IntPtr pbAttObj;
        public uint cbCredId; public IntPtr pbCredId;
    }

    /// <summary>
    /// Cleanup leaves browserPrivate at 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct GET_CRED_OPTS { public uint v; public string rpId; public int browserPrivate; }

    /// <summary>
    /// n entries; pp points to an array of n pointers, each to a credential detail record that
    /// cleanup reads by byte offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CRED_DETAILS_LIST { public uint n; public IntPtr pp; }

    // ------------------------- entry point -------------------------

    static int Main(string[] args)
    {
        // Makes the JSON line go out as UTF-8 whatever the console code page is.
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        try
        {
            if (args.Length < 1) { Console.WriteLine(Err("bad_args", 0)); return 2; }
            string cmd = args[0];

            if (cmd == "available")
            {
                int avail;
                // Any nonzero avail counts as true.
                int hr = WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable(out avail);
                Console.WriteLine(hr == 0
                    ? "{\"ok\":true,\"available\":" + (avail != 0 ? "true" : "false") + "}"
                    : Err("failed", hr));
                return hr == 0 ? 0 : 1;
            }

            if (cmd == "cleanup")
            {
                // Only credentials under RP_ID are listed, so other relying parties' credentials
                // are never touched.
                var opts = new GET_CRED_OPTS { v = 1, rpId = RP_ID };
                IntPtr list;
                int hr = WebAuthNGetPlatformCredentialList(ref opts, out list);
                if (hr != 0) { Console.WriteLine(Err(ErrKind(hr), hr)); return 1; }

                int deleted = 0; int failed = 0;
                // A successful call with a null list prints deleted 0, failed 0.
                if (list != IntPtr.Zero)
                {
                    var hdr = (CRED_DETAILS_LIST)Marshal.PtrToStructure(list, typeof(CRED_DETAILS_LIST));
                    for (int i = 0; i < (int)hdr.n; i++)
                    {
                        // Entry i sits at byte i * IntPtr.Size in the pointer array.
                        IntPtr det = Marshal.ReadIntPtr(hdr.pp, i * IntPtr.Size);
                        // Length at offset 4 and pointer at offset 8 follow a 4-byte version
                        // field. Each delete is counted on its own, so one failure doesn't stop
                        // the loop.
                        uint cbId = (uint)Marshal.ReadInt32(det, 4);
                        IntPtr pbId = Marshal.ReadIntPtr(det, 8);
                        int rc = WebAuthNDeletePlatformCredential(cbId, pbId);
                        if (rc == 0) deleted++; else failed++;
                    }
                    // Freed only after the loop, because each pbId points into this list's memory.
                    WebAuthNFreePlatformCredentialList(list);
                }
                Console.WriteLine("{\"ok\":true,\"deleted\":" + deleted + ",\"failed\":" + failed + "}");
                // ok stays true even with failures; deleted 3, failed 1 gives exit 1.
                return failed == 0 ? 0 : 1;
            }

            // WebAuthNAuthenticatorMakeCredential/GetAssertion need a non-zero
            // HWND. Create a tiny top-level window to own the Hello sheet.
            IntPtr hwnd = CreateWindowExW(0x80, "STATIC", "Password Vault", 0x90000000,
                0, 0, 1, 1, IntPtr.Zero, IntPtr.Zero, GetModuleHandleW(null), IntPtr.Zero);
            // ShowWindow/SetForegroundWindow are best-effort.
            ShowWindow(hwnd, 5); // SW_SHOW
            SetForegroundWindow(hwnd);

            // One random 32-byte challenge per run, used by register and assert; delete ignores
            // it.
            var crypto = RandomNumberGenerator.Create();
            byte[] challenge = new byte[32]; crypto.GetBytes(challenge);

            if (cmd == "register")
            {
                // Random 16-byte user handle, so each registration creates a distinct user entry.
                byte[] uid = new byte[16]; crypto.GetBytes(uid);

                var rp = new RP { v = 1, id = RP_ID, name = "Password Vault" };
                var user = new USER { v = 1, cbId = (uint)uid.Length, pbId = Buf(uid), name = "vault-user", display = "Password Vault" };
                // ES256 (-7) preferred, RS256 (-257) fallback.
                var cose = new COSE_PARAM[] {
                    new COSE_PARAM { v = 1, type = "public-key", alg = -7 },
                    new COSE_PARAM { v = 1, type = "public-key", alg = -257 },
                };
                // One block sized for all entries; each COSE_PARAM is written at i times the
                // struct size. fDeleteOld is false because the fresh block holds nothing to
                // release.
                var paramsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(COSE_PARAM)) * cose.Length);
                for (int i = 0; i < cose.Length; i++)
                    Marshal.StructureToPtr(cose[i], paramsPtr + i * Marshal.SizeOf(typeof(COSE_PARAM)), false);
                var algs = new COSE_PARAMS { n = (uint)cose.Length, p = paramsPtr };

                var options = new MAKE_OPTS
                {
                    v = 1, timeout = 120000,
                    attachment = 1,       // PLATFORM (excludes roaming keys)
                    requireResidentKey = 0,
                    uv = 1,               // REQUIRED
                    attestation = 0,      // ANY
                    flags = 0,
                };
                var cd = ClientData("webauthn.create", challenge);
                IntPtr pAttest;
                int hr = WebAuthNAuthenticatorMakeCredential(hwnd, ref rp, ref user, ref algs, ref cd, ref options, out pAttest);
                // The window is destroyed before hr is checked, so it goes away on both success
                // and failure.
                DestroyWindow(hwnd);
                if (hr != 0) { Console.WriteLine(Err(ErrKind(hr), hr)); return 1; }

                // The credential ID is copied before the attestation is freed, since pbCredId
                // points inside it.
                var pa = (ATTEST_PREFIX)Marshal.PtrToStructure(pAttest, typeof(ATTEST_PREFIX));
                byte[] credId = Read(pa.pbCredId, pa.cbCredId);
                WebAuthNFreeCredentialAttestation(pAttest);
                Console.WriteLine("{\"ok\":true,\"credId\":\"" + Hex(credId) + "\"}");
                return 0;
            }

            if (cmd == "assert" || cmd == "delete")
            {
                // A missing ID or bad hex both exit 2 with bad_args, before any library call.
                if (args.Length < 2) { Console.WriteLine(Err("bad_args", 0)); return 2; }
                byte[] credId;
                try { credId = Unhex(args[1]); }
                catch { Console.WriteLine(Err("bad_args", 0)); return 2; }
                IntPtr pId = Buf(credId);

                if (cmd == "delete")
                {
                    int rc = WebAuthNDeletePlatformCredential((uint)credId.Length, pId);
                    // not_found counts as success, so a repeated delete or a rollback of an
                    // already-removed credential still reports ok.
                    Console.WriteLine(rc == 0 || rc == unchecked((int)0x80090011) ? "{\"ok\":true}" : Err(ErrKind(rc), rc));
                    return (rc == 0 || rc == unchecked((int)0x80090011)) ? 0 : 1;
                }

                // A one-entry allow list limits the prompt to this credential; pCred holds the
                // marshalled struct, whose pbId points at pId.
                var credential = new CREDENTIAL { v = 1, cbId = (uint)credId.Length, pbId = pId, type = "public-key" };
                IntPtr pCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CREDENTIAL)));
                Marshal.StructureToPtr(credential, pCred, false);
                var options = new GET_OPTS
                {
                    v = 1, timeout = 120000,
                    allow = new CREDENTIALS { n = 1, p = pCred },
                    attachment = 1, uv = 1, // PLATFORM, REQUIRED
                    flags = 0,
                };
                var cd = ClientData("webauthn.get", challenge);
                IntPtr pAssert;
                // Only the result code matters here; a zero hr means the user verified with this
                // credential, and the assertion itself is freed unread.
                int hr = WebAuthNAuthenticatorGetAssertion(hwnd, RP_ID, ref cd, ref options, out pAssert);
                DestroyWindow(hwnd);
                if (hr != 0) { Console.WriteLine(Err(ErrKind(hr), hr)); return 1; }
                WebAuthNFreeAssertion(pAssert);
                Console.WriteLine("{\"ok\":true}");
                return 0;
            }

            // An unknown command is a bad-arguments case, exit 2.
            Console.WriteLine(Err("bad_args", 0));
            return 2;
        }
        catch (Exception e)
        {
            // Here hr holds the exception type name instead of a hex code, e.g.
            // DllNotFoundException when webauthn.dll cannot be loaded.
            Console.WriteLine("{\"ok\":false,\"error\":\"exception\",\"hr\":\"" + e.GetType().Name + "\"}");
            return 1;
        }
    }
}
