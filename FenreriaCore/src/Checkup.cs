/*
 * Builds a list of PC health findings for a gaming machine from WMI queries, registry values,
 * drive info, the system uptime counter and an optional GPU command-line tool. Run is the only
 * public entry point: it calls each private check in a fixed order, and every check appends zero
 * or more CheckItem entries to one shared list. Run then returns a copy of that list sorted by
 * level. The helpers Wmi, Num and Str turn query failures and missing properties into an empty
 * list, 0 or "". The checks therefore read 0 or "" as "unknown" and do not treat it as an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace Fenreria.Core;

/// <summary>
/// Retrato do PC para quem não sabe o que checar.
/// Tudo o que é lido aqui é coisa que derruba FPS ou trava o sistema e que a maioria dos briefers ignora:
/// memória parada na frequência básica (XMP/EXPO desligado), hertz do monitor, single channel, driver de vídeo,
/// PCIe na largura certa, memória virtual, Secure Boot para o anti-cheat, reinicializações pendentes.
/// </summary>
public static class Checkup
{
	/// <summary>
	/// Runs a WMI query and returns its results as a list, or an empty list if anything throws. The
	/// spread copies every result while the searcher is still alive, so callers never enumerate a
	/// disposed searcher.
	/// </summary>
	static List<ManagementBaseObject> Wmi(string scope, string query)
	{
		try
		{
			using var s = new ManagementObjectSearcher(scope, query);
			return [.. s.Get().Cast<ManagementBaseObject>()];
		}
		catch { return []; }
	}

	/// <summary>
	/// Reads a WMI property as a long. It returns 0 when the property is null, missing or not
	/// convertible, so callers must treat 0 as "unknown".
	/// </summary>
	static long Num(ManagementBaseObject o, string name)
	{
		try { return o[name] is null ? 0 : Convert.ToInt64(o[name]); }
		catch { return 0; }
	}

	/// <summary>
	/// Reads a WMI property as trimmed text. It returns "" when the property is null or reading it
	/// throws.
	/// </summary>
	static string Str(ManagementBaseObject o, string name)
	{
		try { return o[name]?.ToString()?.Trim() ?? ""; }
		catch { return ""; }
	}

	/// <summary>
	/// Returns the findings for this PC. isAdmin only controls whether AntiCheat queries the TPM.
	/// pendingTweaks adds a single "tweaks" item only when it is above zero, with a singular title
	/// for 1 and a plural title otherwise.
	/// </summary>
	public static List<CheckItem> Run(bool isAdmin, int pendingTweaks = 0)
	{
		var items = new List<CheckItem>();
		// Each check runs in isolation, so one throwing check does not stop the others. Items a
		// check added before it threw stay in the list.
		void Safe(System.Action a) { try { a(); } catch { /* um item ruim não derruba a tela */ } }
		Safe(() => Memory(items));
		Safe(() => Monitors(items));
		Safe(() => Gpu(items));
		Safe(() => Disks(items));
		Safe(() => PageFile(items));
		Safe(() => AntiCheat(items, isAdmin));
		Safe(() => Uptime(items));
		Safe(() => StartupApps(items));
		Safe(() => Hvci(items));
		Safe(() => Antivirus(items));
		Safe(() => PendingReboot(items));
		if (pendingTweaks > 0)
			items.Add(new() { Id = "tweaks", Area = "Windows", Level = CheckLevel.Atencao,
				Title = pendingTweaks == 1 ? "1 otimização recomendada está desligada" : $"{pendingTweaks} otimizações recomendadas estão desligadas",
				Detail = "São ajustes seguros do Windows que ainda não foram aplicados neste PC.",
				Action = "tweaks", ActionLabel = "Ver otimizações" });
		// Sorts ascending by the underlying value of CheckLevel. OrderBy is stable, so items with
		// the same level keep the order in which the checks ran.
		return [.. items.OrderBy(i => i.Level)];
	}

	static void Memory(List<CheckItem> items)
	{
		// Each result is one installed memory module, so mods.Count is the number of modules.
		var mods = Wmi("root\\cimv2", "SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType FROM Win32_PhysicalMemory");
		if (mods.Count == 0) return;
		// Converts the summed capacity from bytes to GiB. For example, two 8 GiB modules give
		// 17179869184 bytes, which is 16.0 and passes the 15.5 test below, while a single 8 GiB
		// module gives 8.0 and is flagged.
		var totalGb = mods.Sum(m => Num(m, "Capacity")) / 1_073_741_824.0;
		// Uses the highest value over all modules for the configured speed, rated speed and memory
		// type. A mixed set is therefore judged by its fastest or newest module.
		var cfg = mods.Max(m => Num(m, "ConfiguredClockSpeed"));
		var declared = mods.Max(m => Num(m, "Speed"));
		var smbios = mods.Max(m => Num(m, "SMBIOSMemoryType"));
		string gen = smbios == 34 ? "DDR5" : smbios == 26 ? "DDR4" : "";
		// DDR5 6000+ e DDR4 3600+ são sinal quase certo de XMP ativo; abaixo disso o valor por si só não prova nada.
		bool linhaBasica = (smbios == 34 && cfg > 0 && cfg <= 4800) || (smbios == 26 && cfg > 0 && cfg <= 2666);
		// XMP counts as off in two cases. The first is when a module's rated speed is more than
		// 100 above the configured speed, for example rated 3200 and configured 2133, since 3200 >
		// 2233. The second is when the configured speed sits at or below the stock ceiling for its
		// generation, for example DDR5 at 4800. A configured speed of 0 (unknown) never produces
		// either result.
		if ((cfg > 0 && declared > cfg + 100) || linhaBasica)
			items.Add(new() { Id = "ram_xmp", Area = "Memória", Level = CheckLevel.Problema,
				Title = $"Memória rodando a {cfg} MHz: o perfil XMP/EXPO parece desligado",
				Detail = (declared > cfg + 100 ? $"Os pentes informam suporte a {declared} MHz. " : $"{cfg} MHz é a velocidade básica de fábrica do {gen}. ") +
					"Em jogos que dependem de processador isso costuma custar de 10% a 25% de FPS, principalmente no 1% low.",
				Fix = "Reinicie o PC e entre na BIOS (tecla Del ou F2 ao ligar). Procure XMP, EXPO ou DOCP, ative o perfil 1, salve e saia." });
		else if (cfg > 0)
			items.Add(new() { Id = "ram_xmp", Area = "Memória", Level = CheckLevel.Ok, Title = $"Memória a {cfg} MHz {gen}".Trim(),
				Detail = "A velocidade está acima da básica de fábrica: o perfil XMP/EXPO está ativo." });
		// A single module is reported as single channel. Two or more only produce an Ok item,
		// because the code does not check which slots they occupy.
		if (mods.Count == 1)
			items.Add(new() { Id = "ram_channel", Area = "Memória", Level = CheckLevel.Problema,
				Title = "Só um pente de memória (single channel)",
				Detail = "Com um pente só, o processador acessa a memória por um canal. Dois pentes iguais (dual channel) costumam render de 10% a 30% mais FPS em jogos.",
				Fix = "Instale um segundo pente igual. Em placas com 4 slots, use o 2º e o 4º a partir do processador (A2 e B2)." });
		else
			items.Add(new() { Id = "ram_channel", Area = "Memória", Level = CheckLevel.Ok, Title = $"{mods.Count} pentes de memória",
				Detail = "Quantidade compatível com dual channel. Em placas com 4 slots, o certo é usar A2 e B2." });
		// Only a low total is reported. Totals of 15.5 GiB or more add no item.
		if (totalGb < 15.5)
			items.Add(new() { Id = "ram_total", Area = "Memória", Level = CheckLevel.Atencao, Title = $"{totalGb:0} GB de memória",
				Detail = "Jogos atuais com Discord e navegador abertos passam de 12 GB. Com pouca memória o Windows usa o disco e o jogo trava.",
				Fix = "O ideal para jogar hoje é 16 GB (2×8) ou 32 GB (2×16)." });
	}

	static void Monitors(List<CheckItem> items)
	{
		// Adds one item per display, with the device name in the Id so several monitors do not
		// share an Id.
		foreach (var d in Displays.List())
		{
			// The +1 margin keeps a refresh rate within one hertz of the maximum from being
			// flagged. The Action string packs the device and the target rate as
			// "hz:<device>|<maxHz>", and the code that handles the action must split it in that
			// format.
			if (d.MaxHz > d.Hz + 1)
				items.Add(new() { Id = "hz:" + d.Device, Area = "Monitor", Level = CheckLevel.Problema,
					Title = $"Monitor a {d.Hz} Hz, mas ele suporta {d.MaxHz} Hz",
					Detail = $"{d.Name} ({d.Width}×{d.Height}). Você comprou {d.MaxHz} Hz e está vendo {d.Hz}: o jogo pode render 200 FPS que a tela só mostra {d.Hz}.",
					Fix = "Se depois do ajuste a opção não aparecer, troque o cabo: HDMI antigo limita a 60 Hz; prefira DisplayPort.",
					Action = "hz:" + d.Device + "|" + d.MaxHz, ActionLabel = $"Colocar em {d.MaxHz} Hz" });
			else
				items.Add(new() { Id = "hz:" + d.Device, Area = "Monitor", Level = CheckLevel.Ok, Title = $"Monitor a {d.Hz} Hz",
					Detail = $"{d.Name} ({d.Width}×{d.Height}) já está na maior taxa disponível para essa resolução." });
		}
	}

	static void Gpu(List<CheckItem> items)
	{
		// The registry driver description must equal this string exactly, or no driver item is
		// produced.
		var gpu = SysInfo.Gpu();
		// driver instalado (classe de vídeo no registro)
		for (int i = 0; i < 8; i++)
		{
			// Walks the class subkeys "0000" through "0007" and stops at the first one whose
			// DriverDesc matches the GPU name.
			string key = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\" + i.ToString("0000");
			var (ok, _, d) = Reg.Read(RegHive.HKLM, key, "DriverDesc");
			if (!ok || d as string != gpu) continue;
			var date = Reg.Read(RegHive.HKLM, key, "DriverDate").Item3 as string ?? "";
			var ver = Reg.Read(RegHive.HKLM, key, "DriverVersion").Item3 as string ?? "";
			// If the driver date does not parse in month-day-year form, the loop ends without
			// adding any driver item.
			if (!DateTime.TryParseExact(date, ["M-d-yyyy", "MM-dd-yyyy"], System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.None, out var driverDate)) break;
			bool nv = gpu.Contains("NVIDIA", System.StringComparison.OrdinalIgnoreCase);
			bool amd = gpu.Contains("Radeon", System.StringComparison.OrdinalIgnoreCase) || gpu.Contains("AMD", System.StringComparison.OrdinalIgnoreCase);
			string disp = ver;
			// For this vendor, the version is shown as the last five digits with the dots removed,
			// split as 3+2. For example, "31.0.15.5222" becomes "310155222", then "55222", then
			// "552.22". Shorter versions are shown unchanged.
			if (nv) { var v = ver.Replace(".", ""); if (v.Length >= 5) disp = v[^5..^2] + "." + v[^2..]; }
			// Approximates the driver's age in whole months using 30.4 days per month. For
			// example, 200 days gives 6.57, truncated to 6, which is just enough to be flagged.
			int meses = (int)((DateTime.Now - driverDate).TotalDays / 30.4);
			string url = nv ? "https://www.nvidia.com/pt-br/drivers/" : amd ? "https://www.amd.com/pt/support/download/drivers.html" : "https://www.intel.com.br/content/www/br/pt/download-center/home.html";
			if (meses >= 6)
				items.Add(new() { Id = "gpu_driver", Area = "Placa de vídeo", Level = CheckLevel.Atencao,
					Title = $"Driver de vídeo com {meses} meses ({disp})", Detail = $"Publicado em {driverDate:dd/MM/yyyy}. Drivers novos trazem otimizações para jogos recentes e corrigem travadas.",
					Fix = "Baixe o driver no site do fabricante. Na instalação, escolha \"instalação limpa\" se estiver com travadas.",
					Action = url, ActionLabel = "Abrir página de drivers" });
			else
				items.Add(new() { Id = "gpu_driver", Area = "Placa de vídeo", Level = CheckLevel.Ok, Title = "Driver de vídeo recente (" + disp + ")",
					Detail = $"Publicado em {driverDate:dd/MM/yyyy}." });
			// Only the first matching adapter is reported, even if more subkeys match.
			break;
		}
		// GPU NVIDIA: largura e geração do link PCIe + temperatura
		string smi = Path.Combine(System.Environment.SystemDirectory, "nvidia-smi.exe");
		// The PCIe and temperature checks only run when this vendor tool exists in the system
		// directory.
		if (!File.Exists(smi)) return;
		var (code, outp) = Proc.Run(smi, "--query-gpu=pcie.link.width.current,pcie.link.width.max,pcie.link.gen.max,pcie.link.gen.gpumax,temperature.gpu --format=csv,noheader,nounits", 6000);
		if (code != 0) return;
		// Parses only the first output line. Fields arrive in the query's order: current width,
		// maximum width, slot generation, card generation, temperature. A field that is not
		// numeric becomes -1, and the positive-value guards below then skip it.
		var f = outp.Split('\n')[0].Split(',').Select(s => int.TryParse(s.Trim(), out var x) ? x : -1).ToArray();
		if (f.Length < 5) return;
		// A narrower current link than the maximum is a problem. A full-width link gives an Ok
		// item. An unknown width adds nothing.
		if (f[0] > 0 && f[1] > 0 && f[0] < f[1])
			items.Add(new() { Id = "pcie_width", Area = "Placa de vídeo", Level = CheckLevel.Problema,
				Title = $"Placa de vídeo usando {f[0]} de {f[1]} linhas PCIe",
				Detail = "A placa está com menos linhas do que suporta. Isso reduz o desempenho, principalmente quando a memória de vídeo enche.",
				Fix = "Encaixe a placa no slot PCIe mais perto do processador. Se já está nele, um SSD M.2 pode estar dividindo as linhas: veja o manual da placa-mãe." });
		else if (f[0] > 0)
			items.Add(new() { Id = "pcie_width", Area = "Placa de vídeo", Level = CheckLevel.Ok, Title = $"Placa de vídeo usando todas as {f[0]} linhas PCIe", Detail = "Está no slot certo." });
		// Only reported when the slot generation is lower than the card's generation. Equal or
		// unknown generations add nothing.
		if (f[2] > 0 && f[3] > 0 && f[2] < f[3])
			items.Add(new() { Id = "pcie_gen", Area = "Placa de vídeo", Level = CheckLevel.Info,
				Title = $"Slot PCIe {f[2]}.0, placa preparada para PCIe {f[3]}.0",
				Detail = "A placa-mãe é de uma geração PCIe anterior à da placa de vídeo. A perda é pequena, mas aumenta em placas de 8 linhas (como RTX 4060/5060 e RX 7600) quando a memória de vídeo enche.",
				Fix = "Não há ajuste: é limite da placa-mãe. Evite texturas no máximo se a VRAM estiver no limite." });
		// Reports the temperature at the moment of the check. A reading of 84 or more is flagged,
		// and -1 never is.
		if (f[4] >= 84)
			items.Add(new() { Id = "gpu_temp", Area = "Placa de vídeo", Level = CheckLevel.Atencao, Title = $"Placa de vídeo a {f[4]} °C agora",
				Detail = "Acima de 84 °C a placa reduz a frequência para se proteger e o FPS cai.",
				Fix = "Limpe a poeira, confira se as ventoinhas giram e se o gabinete tem entrada e saída de ar." });
	}

	static void Disks(List<CheckItem> items)
	{
		// Only the drive that holds the system directory is measured.
		var sysRoot = System.IO.Path.GetPathRoot(Environment.SystemDirectory)!;
		var di = new DriveInfo(sysRoot);
		// Free space is a percentage of total size. For example, 40 GB free on a 500 GB drive
		// gives 8%, a warning. Below 5% it becomes a problem, and 15% or more gives an Ok item.
		double livre = 100.0 * di.AvailableFreeSpace / di.TotalSize;
		if (livre < 15)
			items.Add(new() { Id = "disk_free", Area = "Armazenamento", Level = livre < 5 ? CheckLevel.Problema : CheckLevel.Atencao,
				Title = $"Disco do sistema com {livre:0}% livre",
				Detail = "SSD quase cheio fica lento para gravar, e o Windows precisa de espaço para memória virtual e atualizações.",
				Fix = "Mantenha pelo menos 15% livre. Use a tela Limpeza e mova jogos que você não joga para outro disco.",
				Action = "clean", ActionLabel = "Abrir Limpeza" });
		else
			items.Add(new() { Id = "disk_free", Area = "Armazenamento", Level = CheckLevel.Ok, Title = $"Disco do sistema com {livre:0}% livre",
				Detail = Cleaner.Size(di.AvailableFreeSpace) + " livres." });
		// tipo do disco do sistema
		char letter = sysRoot[0];
		// Finds the disk number of the partition carrying the system drive letter. If no partition
		// is found, -1 is used, which matches no DeviceId, so the mechanical-disk check stays
		// silent.
		var partition = Wmi(@"root\Microsoft\Windows\Storage", $"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '{letter}'").FirstOrDefault();
		long diskNo = partition is null ? -1 : Num(partition, "DiskNumber");
		// Every physical disk is checked for health, not only the system disk. The health Id
		// includes the DeviceId, so each disk gets its own item.
		foreach (var p in Wmi(@"root\Microsoft\Windows\Storage", "SELECT DeviceId, FriendlyName, MediaType, HealthStatus FROM MSFT_PhysicalDisk"))
		{
			var name = Str(p, "FriendlyName");
			// Any nonzero health status counts as an alert, and so does an unreadable value, since
			// Num returns 0 only for a readable zero or a missing value.
			if (Num(p, "HealthStatus") != 0)
				items.Add(new() { Id = "disk_health:" + Str(p, "DeviceId"), Area = "Armazenamento", Level = CheckLevel.Problema,
					Title = $"O disco " + name + " está com alerta de saúde",
					Detail = "O próprio disco está avisando o Windows de que pode falhar.", Fix = "Faça backup dos seus arquivos agora e planeje a troca do disco." });
			// Matches the system disk by comparing DeviceId text with the disk number. Media type
			// 3 is what the code treats as a mechanical drive.
			if (Str(p, "DeviceId") == diskNo.ToString() && Num(p, "MediaType") == 3)
				items.Add(new() { Id = "disk_hdd", Area = "Armazenamento", Level = CheckLevel.Problema,
					Title = "O Windows está instalado em um HD mecânico",
					Detail = $"{name}. HD mecânico é a maior causa de PC lento e de travadas ao carregar partes do mapa.",
					Fix = "Um SSD (de preferência NVMe) para o Windows e os jogos é a troca de melhor custo-benefício." });
		}
	}

	static void PageFile(List<CheckItem> items)
	{
		var (ok, _, v) = Reg.Read(RegHive.HKLM, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "PagingFiles");
		// PagingFiles is read as a string array. The page file counts as on when at least one
		// entry is not blank. A missing value or a value of another type counts as off.
		bool on = ok && v is string[] s && s.Any(x => !string.IsNullOrWhiteSpace(x));
		if (!on)
			items.Add(new() { Id = "pagefile", Area = "Windows", Level = CheckLevel.Problema,
				Title = "Memória virtual (arquivo de paginação) desligada",
				Detail = "Sem ela, quando a memória enche o jogo fecha sozinho ou dá erro de \"memória insuficiente\", mesmo com 16 ou 32 GB.",
				Fix = "Configurações > Sistema > Sobre > Configurações avançadas do sistema > Desempenho > Avançado > Memória virtual: marque \"Gerenciar automaticamente\"." });
		else
			items.Add(new() { Id = "pagefile", Area = "Windows", Level = CheckLevel.Ok, Title = "Memória virtual ligada", Detail = "O arquivo de paginação está configurado." });
	}

	static void AntiCheat(List<CheckItem> items, bool isAdmin)
	{
		var (okSb, _, sb) = Reg.Read(RegHive.HKLM, @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
		// Secure Boot is on only when the value was read and converts to 1.
		bool secureBoot = okSb && System.Convert.ToInt32(sb) == 1;
		// The TPM result has three states: null means not checked (the app is not running as
		// admin), true means a 2.x TPM was found, and false means none was found or it reports
		// another version.
		bool? tpm = null;
		if (isAdmin)
		{
			var t = Wmi(@"root\cimv2\Security\MicrosoftTpm", "SELECT SpecVersion FROM Win32_Tpm").FirstOrDefault();
			tpm = t is not null && Str(t, "SpecVersion").StartsWith("2.");
		}
		// An unchecked TPM does not block the Ok result. The title and detail then mention only
		// Secure Boot and note that the TPM is checked only with admin rights.
		if (secureBoot && tpm != false)
			items.Add(new() { Id = "anticheat", Area = "Windows", Level = CheckLevel.Ok, Title = tpm == true ? "Secure Boot e TPM 2.0 ativos" : "Secure Boot ativo",
				Detail = "Requisito dos anti-cheats de Valorant, Battlefield 6 e Call of Duty." + (tpm is null ? " (O TPM só é conferido com o app como administrador.)" : "") });
		else
			items.Add(new() { Id = "anticheat", Area = "Windows", Level = CheckLevel.Info,
				Title = !secureBoot && tpm == false ? "Secure Boot e TPM 2.0 desligados" : secureBoot ? "TPM 2.0 desligado" : "Secure Boot desligado",
				Detail = "Não afeta o FPS, mas Valorant, Battlefield 6 e Call of Duty recusam abrir sem isso.",
				Fix = "Na BIOS, ative Secure Boot (o disco precisa estar em GPT/UEFI) e o TPM (aparece como fTPM na AMD ou PTT na Intel)." });
	}

	static void Uptime(List<CheckItem> items)
	{
		// TickCount64 is the number of milliseconds since boot. Dividing by 86,400,000 turns it
		// into days, so 5 or more days raises a warning.
		double dias = System.Environment.TickCount64 / 86_400_000.0;
		if (dias >= 5)
			items.Add(new() { Id = "uptime", Area = "Windows", Level = CheckLevel.Atencao, Title = $"PC há {dias:0} dias sem reiniciar",
				Detail = "Com a Inicialização Rápida, \"desligar\" não reinicia o Windows de verdade. Drivers e memória vão acumulando problemas.",
				Fix = "Use Reiniciar (não Desligar) pelo menos uma vez por semana." });
		else
			items.Add(new() { Id = "uptime", Area = "Windows", Level = CheckLevel.Ok, Title = "Windows reiniciado recentemente", Detail = dias < 1 ? "Ligado há menos de um dia." : $"Ligado há {dias:0} dia(s)." });
	}

	static void StartupApps(List<CheckItem> items)
	{
		// Counts only the entries StartupManager marks as enabled. More than 8 is a warning.
		int n = StartupManager.List().Count(i => i.Enabled);
		if (n > 8)
			items.Add(new() { Id = "startup", Area = "Windows", Level = CheckLevel.Atencao, Title = $"{n} programas abrem junto com o Windows",
				Detail = "Cada um ocupa memória e processador em segundo plano enquanto você joga.",
				Action = "startup", ActionLabel = "Abrir Inicialização" });
		else
			items.Add(new() { Id = "startup", Area = "Windows", Level = CheckLevel.Ok, Title = n == 1 ? "1 programa abre com o Windows" : $"{n} programas abrem com o Windows", Detail = "Quantidade saudável." });
	}

	static void Antivirus(List<CheckItem> items)
	{
		// productState: bits 12-15 são o estado de proteção (0x1000 = ligado)
		var av = Wmi(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct");
		// Adds nothing when the query returns no products or fails.
		if (av.Count == 0) return; // Windows Server e alguns casos não expõem o status: não chutar nada
		// The list is deduplicated by display name, so a product registered twice counts once.
		var ativos = av.Where(p => (Num(p, "productState") >> 12 & 0xF) == 1).Select(p => Str(p, "displayName")).Distinct().ToList();
		if (ativos.Count == 0)
			items.Add(new() { Id = "antivirus", Area = "Segurança", Level = CheckLevel.Problema,
				Title = "Nenhum antivírus com proteção em tempo real",
				Detail = "O PC está sem proteção contra vírus. Otimizar não vale deixar a máquina exposta: cheats e cracks são a maior fonte de infecção em PC de jogo.",
				Fix = "Abra Segurança do Windows > Proteção contra vírus e ameaças e ligue a Proteção em tempo real. O Microsoft Defender é gratuito e suficiente." });
		else if (ativos.Count > 1)
			items.Add(new() { Id = "antivirus", Area = "Segurança", Level = CheckLevel.Atencao,
				Title = $"{ativos.Count} antivírus ativos ao mesmo tempo",
				Detail = string.Join(" e ", ativos) + ". Dois antivírus em tempo real examinam cada arquivo duas vezes: o PC fica lento e os jogos demoram a carregar.",
				Fix = "Mantenha só um. Desinstale o outro em Configurações > Aplicativos." });
		else
			items.Add(new() { Id = "antivirus", Area = "Segurança", Level = CheckLevel.Ok, Title = "Antivírus ativo: " + ativos[0], Detail = "Proteção em tempo real ligada." });
	}

	static void PendingReboot(List<CheckItem> items)
	{
		// A pending reboot is reported when either key exists. When neither exists, no item is
		// added.
		bool pend = Reg.KeyExists(RegHive.HKLM, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")
				 || Reg.KeyExists(RegHive.HKLM, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
		if (pend)
			items.Add(new() { Id = "reboot", Area = "Windows", Level = CheckLevel.Atencao,
				Title = "O Windows está esperando reiniciar para concluir uma atualização",
				Detail = "Até reiniciar, a atualização fica pela metade e o Windows continua trabalhando nela em segundo plano.",
				Fix = "Salve o que estiver aberto e use Reiniciar." });
	}

	static void Hvci(List<CheckItem> items)
	{
		// Memory integrity counts as on only when the value was read and converts to 1.
		var (ok, _, v) = Reg.Read(RegHive.HKLM, @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled");
		bool on = ok && System.Convert.ToInt32(v) == 1;
		// Always added at Info level, with different text for on and off, so it never changes the
		// overall warning count.
		items.Add(new() { Id = "hvci", Area = "Windows", Level = CheckLevel.Info,
			Title = on ? "Integridade da Memória ligada" : "Integridade da Memória desligada",
			Detail = on ? "É uma proteção do Windows contra drivers maliciosos. Custa alguns % de FPS, mais em processadores antigos. Este app não desliga isso por você: é uma troca de segurança por desempenho."
						: "Rende alguns % de FPS a mais, com menos proteção contra drivers maliciosos. O Vanguard (Valorant) e o FACEIT podem exigir que fique ligada.",
			Fix = "Fica em Segurança do Windows > Segurança do dispositivo > Isolamento de núcleo." });
	}
}
