using System.Runtime.InteropServices;

namespace Fenreria.Core;

/// <summary>What the game's profile held for one setting before we touched it, so restoring puts it
/// exactly where it was – including "not defined", which is the driver's default and not the same as any number.</summary>
public sealed class NvSnap
{
	public string Exe { get; set; } = "";
	public uint SettingId { get; set; }
	/// <summary>True when the game had no profile yet and we created one for it.</summary>
	public bool CreatedProfile { get; set; }
	public bool HadValue { get; set; }
	public uint Previous { get; set; }
}

/// <summary>
/// Direct calls into NVIDIA's DRS library (nvapi64.dll), the driver's per-application profile store.
///
/// NVAPI functions are reached by ID through nvapi_QueryInterface. Every write snapshots what the game's
/// profile held before it and Restore puts that back, so a driver that refuses a call costs at most a status
/// code the caller already knows how to interpret.
/// </summary>
public static class NvProfile
{
	// Setting ids, every one a u32 DWORD.
	public const uint PowerMode = 0x1057EB71;          // Power management mode
	public const uint PowerMaxPerformance = 0x00000001; // "Prefer maximum performance"
	public const uint PreRenderLimit = 0x007BA09E;     // Maximum pre-rendered frames
	public const uint SmoothMotion = 0xB0D384C0;
	public const uint SmoothMotionApis = 0xB0CC0875;
	public const uint FrameLimiter = 0x10835002;       // "Max Frame Rate"

	// NVAPI status codes we branch on.
	private const int Ok = 0;
	/// <summary>
	/// Seen only on the application struct, where it makes the code fall back to the V1 layout.
	/// </summary>
	private const int BadVersion = -9;          // struct version our layout doesn't match
	private const int SettingNotFound = -160;   // the profile has no such setting = driver default
	private const int ProfileNameInUse = -164;
	private const int ExeNotFound = -166;

	// Fixed widths; strings are transferred as UTF-16, NUL-padded.
	private const int StrBytes = 4096;
	private const int SettingSize = 12320;
	private const int ProfileSize = 4116;

	/// <summary>
	/// Profiles created here carry this prefix, and Restore deletes only profiles that bear it or
	/// the older prefix.
	/// </summary>
	private const string OurPrefix = "OverFPS - ";
	private const string LegacyPrefix = "Tech Premium Tuner - ";

	// -- entry points ------------------------------------------------------------------------------

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FnVoid();
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FnOut(out nint handle);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FnH(nint session);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FnHOut(nint session, out nint handle);
	/// <summary>
	/// Every delegate returns the NVAPI status as an int; handles and struct pointers pass as nint.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FnHHPtr(nint session, nint profile, nint data);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FnHH(nint session, nint profile);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FnPtrOut(nint session, nint data, out nint profile);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FnFindApp(nint session, nint name, out nint profile, nint app);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FnGet(nint session, nint profile, uint id, nint setting);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FnDel(nint session, nint profile, uint id);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FnEnum(nint ids, ref uint count);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FnName(uint id, nint name);

	[DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint Query(uint id);

	/// <summary>
	/// A driver that lacks an id makes this throw, which Available turns into false.
	/// </summary>
	private static T Fn<T>(uint id) where T : Delegate
	{
		var ptr = Query(id);
		if (ptr == 0) throw new EntryPointNotFoundException($"NVAPI 0x{id:x8}");
		return Marshal.GetDelegateForFunctionPointer<T>(ptr);
	}

	private static readonly object Lock = new();
	private static bool _tried, _ready;

	// Application struct: size 0x500C | version<<16 for V4, 0x3008 for V1 on old drivers that reject V4.
	private static int _appVersion = 4;
	private static FnOut? _create; private static FnH? _destroy, _load, _save;
	private static FnHOut? _base; private static FnFindApp? _findApp;
	private static FnPtrOut? _findProfile, _createProfile;
	private static FnHH? _deleteProfile;
	private static FnHHPtr? _createApp, _setSetting, _profileInfo;
	private static FnGet? _getSetting; private static FnDel? _deleteSetting;

	/// <summary>True when nvapi64.dll loaded and its entry points resolved. False on AMD-only and Intel systems,
	/// where the caller reports the setting as unavailable instead of inventing a result.</summary>
	public static bool Available
	{
		get
		{
			lock (Lock)
			{
				// The probe runs at most once per process, so a failed load is not retried until
				// restart.
				if (_tried) return _ready;
				_tried = true;
				try
				{
					if (Fn<FnVoid>(0x0150E828)() != Ok) return false; // NvAPI_Initialize
					_create = Fn<FnOut>(0x0694D52E); _destroy = Fn<FnH>(0xDAD9CFF8); _load = Fn<FnH>(0x375DBD6B); _save = Fn<FnH>(0xFCBC7E14);
					_base = Fn<FnHOut>(0xDA8466A0); _findApp = Fn<FnFindApp>(0xEEE566B2);
					_findProfile = Fn<FnPtrOut>(0x7E4A9A0B); _createProfile = Fn<FnPtrOut>(0xCC176068);
					_deleteProfile = Fn<FnHH>(0x17093206);
					_createApp = Fn<FnHHPtr>(0x4347A9DE); _getSetting = Fn<FnGet>(0x73BF8338); _setSetting = Fn<FnHHPtr>(0x577DD202);
					_deleteSetting = Fn<FnDel>(0xE4A26362); _profileInfo = Fn<FnHHPtr>(0x61CD6FD6);
					_ready = true;
				}
				catch { _ready = false; }
				return _ready;
			}
		}
	}

	// -- marshalling -------------------------------------------------------------------------------

	private sealed class Buf : IDisposable
	{
		public readonly nint P;
		/// <summary>
		/// The allocation is zero-filled, so unset fields and string tails arrive as zeros.
		/// </summary>
		public Buf(int size) { P = Marshal.AllocHGlobal(size); Marshal.Copy(new byte[size], 0, P, size); }

		public void Str(int offset, string s)
		{
			// Always leave the last character as the NUL the struct expects.
			var chars = s.Length > StrBytes / 2 - 1 ? s[..(StrBytes / 2 - 1)].ToCharArray() : s.ToCharArray();
			Marshal.Copy(chars, 0, P + offset, chars.Length);
		}
		public string ReadStr(int offset) => Marshal.PtrToStringUni(P + offset) ?? "";
		public void Dispose() => Marshal.FreeHGlobal(P);
	}

	private static int AppSize(int version) => version == 4 ? 0x500C : 0x3008;

	private static Buf NewApp(int version, string exeName)
	{
		var b = new Buf(AppSize(version));
		// The version word packs the struct size in the low 16 bits and the layout version in the
		// high bits, so V4 becomes 0x4500C.
		Marshal.WriteInt32(b.P, AppSize(version) | (version << 16));
		b.Str(8, exeName); // application name, offset 8
		return b;
	}

	private static Buf NewSetting(uint id, uint value)
	{
		var b = new Buf(SettingSize);
		// Every setting buffer goes out tagged as version 1 with its full size.
		Marshal.WriteInt32(b.P, SettingSize | (1 << 16));   // NVDRS_SETTING_V1
		Marshal.WriteInt32(b.P, StrBytes + 4, (int)id);      // settingId after the 4 KiB UnicodeString
		// The value is written only into the current slot; the driver is not told the type.
		Marshal.WriteInt32(b.P, 8220, (int)value);           // u32 value
		return b;
	}

	private static void Check(int status, string what)
	{
		// Code -137 is turned into UnauthorizedAccessException so callers can ask for elevation,
		// and every other failure becomes an IOException.
		if (status == -137) throw new UnauthorizedAccessException(); // the caller lacks the rights
		if (status != Ok) throw new IOException($"O driver NVIDIA recusou a operação ({what}, código {status}).");
	}

	/// <summary>Runs a session with every profile loaded. Opening a session without Load leaves it empty and a
	/// later Save could erase profiles from the database.</summary>
	private static T Session<T>(Func<nint, T> work)
	{
		if (!Available) throw new IOException("Driver NVIDIA não disponível.");
		// One lock holds both the probe and every session, so only one DRS session is open at a
		// time.
		lock (Lock)
		{
			Check(_create!(out var s), "abrir sessão");
			// The session is destroyed even when work throws, so it never leaks.
			try { Check(_load!(s), "ler perfis"); return work(s); }
			finally { _destroy!(s); }
		}
	}

	/// <summary>
	/// Lookups use only the lower-cased file name, so any two paths to game.exe match the same
	/// profile.
	/// </summary>
	private static string ExeName(string exe) => Path.GetFileName(exe).ToLowerInvariant();

	/// <summary>The profile owning a game's executable, 0 when there is none. Distinguished from a failure so
	/// callers can treat "no profile" as untouched rather than as an error.</summary>
	private static nint FindProfile(nint s, string exe)
	{
		using var name = new Buf(StrBytes);
		name.Str(0, ExeName(exe));
		while (true)
		{
			using var app = NewApp(_appVersion, "");
			int status = _findApp!(s, name.P, out var profile, app.P);
			// _appVersion is shared and stays at 1 after falling back, so later calls use the V1
			// layout directly.
			if (status == BadVersion && _appVersion == 4) { _appVersion = 1; continue; } // old driver: renegotiate once
			if (status == ExeNotFound) return 0;
			Check(status, "procurar o jogo");
			return profile;
		}
	}

	private static (bool exists, bool user, uint value) Read(nint s, nint profile, uint id)
	{
		using var setting = new Buf(SettingSize);
		// GetSetting fills in a caller-provided struct, whose version word has to be set first.
		Marshal.WriteInt32(setting.P, SettingSize | (1 << 16));
		int status = _getSetting!(s, profile, id, setting.P);
		if (status == SettingNotFound) return (false, false, 0);
		Check(status, "ler configuração");
		int location = Marshal.ReadInt32(setting.P, 4108); // valueLocation
		uint value = (uint)Marshal.ReadInt32(setting.P, 8220);
		// Only a value stored in the profile itself counts as user-set; one the driver inherits
		// does not.
		return (true, location == 0 /* DRS_USER_PROFILE */, value);
	}

	// -- catalogue ---------------------------------------------------------------------------------

	/// <summary>Every setting the driver knows whose name contains the given text, by numeric id and name.</summary>
	public static List<(uint Id, string Name)> KnownSettings(string contains)
	{
		var result = new List<(uint, string)>();
		if (!Available) return result;
		var enumAll = Fn<FnEnum>(0xF020614A);
		var settingName = Fn<FnName>(0xD61CBE6E);
		// Count goes in as the capacity, 4096 ids of 4 bytes each filling the 16384-byte buffer,
		// and the driver sets it to the number it wrote.
		uint count = 4096;
		using var ids = new Buf(16384);
		if (enumAll(ids.P, ref count) != Ok) return result;
		using var name = new Buf(StrBytes);
		for (int i = 0; i < count; i++)
		{
			uint id = (uint)Marshal.ReadInt32(ids.P, i * 4);
			if (settingName(id, name.P) != Ok) continue;
			string n = name.ReadStr(0);
			if (n.Contains(contains, StringComparison.OrdinalIgnoreCase)) result.Add((id, n));
		}
		return result;
	}

	/// <summary>The value the game's own profile holds, or the global profile's when the game has no profile;
	/// null when the setting is not defined there.</summary>
	public static uint? Effective(string exe, uint id) => Session<uint?>(s =>
	{
		var profile = FindProfile(s, exe);
		// Without a game profile, the global profile stands in.
		if (profile == 0) Check(_base!(s, out profile), "perfil global");
		var (exists, _, value) = Read(s, profile, id);
		return exists ? value : null;
	});

	/// <summary>True when the game's executable already belongs to a driver profile.</summary>
	public static bool HasProfile(string exe) => Session(s => FindProfile(s, exe) != 0);

	// -- writes ------------------------------------------------------------------------------------

	/// <summary>
	/// Writes one DWORD for an executable, creating a profile for it if it has none, and returns what the profile
	/// held before so it can be undone exactly.
	/// </summary>
	public static NvSnap Set(string exe, string gameName, uint id, uint value) => Session(s =>
	{
		var snap = new NvSnap { Exe = exe, SettingId = id };
		var profile = FindProfile(s, exe);
		if (profile == 0)
		{
			string label = OurPrefix + gameName;
			using var pdata = new Buf(ProfileSize);
			Marshal.WriteInt32(pdata.P, ProfileSize | (1 << 16));
			pdata.Str(4, label);
			// Sets the field that follows the name to 1.
			Marshal.WriteInt32(pdata.P, StrBytes + 4, 1);
			int st = _createProfile!(s, pdata.P, out profile);
			// A profile with the same label left over from an earlier run is reused instead of
			// failing.
			if (st == ProfileNameInUse)
			{
				using var n = new Buf(StrBytes);
				n.Str(0, label);
				Check(_findProfile!(s, n.P, out profile), "abrir perfil");
			}
			else Check(st, "criar perfil");
			using var app = NewApp(_appVersion, ExeName(exe));
			st = _createApp!(s, profile, app.P);
			if (st == BadVersion && _appVersion == 4) { _appVersion = 1; using var a1 = NewApp(1, ExeName(exe)); st = _createApp(s, profile, a1.P); }
			Check(st, "associar o jogo ao perfil");
			// A new profile has no setting to remember, so HadValue stays false and Restore will
			// delete the setting and the profile.
			snap.CreatedProfile = true;
		}
		else
		{
			var (exists, user, prev) = Read(s, profile, id);
			// A value the profile only inherits counts as absent, so restoring deletes the setting
			// instead of pinning the inherited number.
			snap.HadValue = exists && user;
			snap.Previous = prev;
		}
		using var setting = NewSetting(id, value);
		Check(_setSetting!(s, profile, setting.P), "gravar configuração");
		// Nothing reaches the driver database until Save; any failure before that point leaves it
		// unchanged.
		Check(_save!(s), "salvar perfis");
		return snap;
	});

	/// <summary>Removes one setting the game's own profile defines and returns what it held, so it can be put
	/// back. Changes nothing when the game has no profile or the profile does not define the setting.</summary>
	public static NvSnap Clear(string exe, uint id) => Session(s =>
	{
		var snap = new NvSnap { Exe = exe, SettingId = id };
		var profile = FindProfile(s, exe);
		if (profile == 0) return snap; // no profile, nothing of ours
		var (exists, user, prev) = Read(s, profile, id);
		if (!exists || !user) return snap;
		snap.HadValue = true; snap.Previous = prev;
		Check(_deleteSetting!(s, profile, id), "remover configuração");
		Check(_save!(s), "salvar perfis");
		return snap;
	});

	/// <summary>Puts back what <see cref="Set"/> overwrote. A setting we added comes off again; a profile of ours
	/// is removed once nothing remains on it.</summary>
	public static void Restore(NvSnap snap) => Session(s =>
	{
		var profile = FindProfile(s, snap.Exe);
		// Once the profile is gone, there is nothing left to restore.
		if (profile == 0) return 0;

		if (snap.HadValue)
		{
			using var setting = NewSetting(snap.SettingId, snap.Previous);
			Check(_setSetting!(s, profile, setting.P), "restaurar configuração");
		}
		else
		{
			var (exists, user, _) = Read(s, profile, snap.SettingId);
			// Deleting brings the setting back to "not defined", the state Set found it in.
			if (exists && user) Check(_deleteSetting!(s, profile, snap.SettingId), "remover configuração");

			// Only a profile named by us, and only once it holds no settings.
			using var info = new Buf(ProfileSize);
			Marshal.WriteInt32(info.P, ProfileSize | (1 << 16));
			if (_profileInfo!(s, profile, info.P) == Ok)
			{
				string label = info.ReadStr(4);
				if ((label.StartsWith(OurPrefix, StringComparison.Ordinal) || label.StartsWith(LegacyPrefix, StringComparison.Ordinal))
					&& Marshal.ReadInt32(info.P, 4112) == 0)
					Check(_deleteProfile!(s, profile), "apagar perfil");
			}
		}
		Check(_save!(s), "salvar perfis");
		return 0;
	});
}
