namespace Fenreria.Core;

/// <summary>Gravidade de um achado na máquina.</summary>
public enum CheckLevel { Problema, Atencao, Info, Ok }
