/*
 * Registers, queries, runs and removes a Windows scheduled task by calling schtasks.exe through
 * Proc.Run, and treats exit code 0 as success. Enable builds a Task Scheduler XML definition with
 * a logon trigger for the current user at the highest available run level. It writes that XML to a
 * uniquely named temporary file, imports it with /Create /F so any task of the same name is
 * replaced, and then deletes the file whatever the outcome.
 */
using System.Security.Principal;
using System.Text;

namespace Fenreria.Core;

/// <summary>Auto início com tarefa agendada ONLOGON, sempre nível alto.</summary>
public static class AutoStart {
    public const string TaskName = "OverFPS";
    public const string LegacyTaskName = "Tech Premium Tuner";

    public static bool Exists(string name = TaskName) => Proc.Run("schtasks.exe", "/Query /TN \"" + name + "\"").code == 0;

    public static bool Enable(string exe, string arguments, string name = TaskName) {
        // Escapes XML special characters such as & and < so that a path, argument or user name
        // cannot break the task XML; a null result becomes empty.
        static string X(string s) => System.Security.SecurityElement.Escape(s) ?? "";
        // The same user goes into both the trigger and the principal, so the task fires only at
        // this user's logon and runs under their interactive token.
        string user = X(WindowsIdentity.GetCurrent().Name);
        string xml = $$"""
<?xml version="1.0" encoding="UTF-16"?>
<Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <RegistrationInfo>
    <Description>Abre o OverFPS na bandeja, como administrador, ao entrar no Windows.</Description>
  </RegistrationInfo>
  <Triggers>
    <LogonTrigger><Enabled>true</Enabled><UserId>{{user}}</UserId></LogonTrigger>
  </Triggers>
  <Principals>
    <Principal id="Author"><UserId>{{user}}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>Parallel</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowHardTerminate>false</AllowHardTerminate>
    <StartWhenAvailable>false</StartWhenAvailable>
    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
    <Priority>4</Priority>
    <Enabled>true</Enabled>
  </Settings>
  <Actions Context="Author">
    <Exec><Command>{{X(exe)}}</Command><Arguments>{{X(arguments)}}</Arguments></Exec>
  </Actions>
</Task>
""";
        // The GUID in the name keeps concurrent calls from overwriting each other's temporary
        // file.
        string tmp = Path.Combine(Path.GetTempPath(), "fenreria_task_" + Guid.NewGuid().ToString("N") + ".xml");
        try {
            // Encoding.Unicode writes UTF-16, which matches the encoding declared in the XML
            // header.
            File.WriteAllText(tmp, xml, Encoding.Unicode);
            return Proc.Run("schtasks.exe", $"/Create /TN \"{name}\" /XML \"{tmp}\" /F").code == 0;
        } finally {
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// A task that is already absent counts as disabled, so repeated calls keep returning true.
    /// </summary>
    public static bool Disable(string name = TaskName) => !Exists(name) || Proc.Run("schtasks.exe", "/Delete /TN \"" + name + "\" /F").code == 0;

    /// <summary>Executa a tarefa agendada.</summary>
    public static bool Run(string name = TaskName) => Proc.Run("schtasks.exe", "/Run /TN \"" + name + "\"").code == 0;
}
