using System.Management;

namespace Fenreria.Core;

/// <summary>Ponto de restauração do Windows (Restauração do Sistema), pedido pelo WMI.</summary>
public static class RestorePoint
{
    public static (bool Ok, string Message) Create(string description)
    {
        try
        {
            // CreateRestorePoint is a static WMI method, so it is invoked on the SystemRestore
            // class itself, not on an instance.
            using var sr = new ManagementClass(new ManagementScope(@"\\.\root\default"), new ManagementPath("SystemRestore"), null);
            using var args = sr.GetMethodParameters("CreateRestorePoint");
            args["Description"] = description;
            args["RestorePointType"] = 12;   // MODIFY_SETTINGS
            args["EventType"] = 100;         // BEGIN_SYSTEM_CHANGE
            using var result = sr.InvokeMethod("CreateRestorePoint", args, null);
            // Any return code other than 0 or 1058 is passed through in the message so the user
            // can see it.
            uint code = Convert.ToUInt32(result["ReturnValue"]);
            return code switch
            {
                0 => (true, "Ponto de restauração criado."),
                1058 => (false, "A Proteção do Sistema está desligada neste PC. Ligue-a em Configurações > Sistema > Sobre > Proteção do sistema."),
                _ => (false, $"O Windows não criou o ponto de restauração (código {code})."),
            };
        }
        catch (Exception ex) { return (false, "A Restauração do Sistema não respondeu: " + ex.Message); }
    }
}
