namespace Fenreria.Core;

/// <summary>Como o ganho de um ajuste aparece.</summary>
public enum GainKind { Medivel, Reinicio, SoEmJogo }

/// <summary>Situação da licença.</summary>
public enum LicenseState { Off, None, Active, Expired, NeedsCheck, Error }

/// <summary>Ramo do registro.</summary>
public enum RegHive { HKCU, HKLM }

/// <summary>Risco de um ajuste.</summary>
public enum Risk { Seguro, Moderado, Avancado }

/// <summary>Conselho para um item da inicialização.</summary>
public enum StartupAdvice { CanDisable, YourCall, Keep }
