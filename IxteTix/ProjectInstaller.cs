/*
 * Registers the IxteTix service for installation: it runs under LocalSystem, starts automatically,
 * and depends on the RpcSs and Netman services, so Windows starts those before it.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

[RunInstaller(true)]
public class ProjectInstaller : System.Configuration.Install.Installer
{
    public ProjectInstaller()
    {
        ServiceProcessInstaller spi = new ServiceProcessInstaller();
        ServiceInstaller si = new ServiceInstaller();
        spi.Account = ServiceAccount.LocalSystem;
        si.ServiceName = "IxteTix";
        si.StartType = ServiceStartMode.Automatic;
        si.ServicesDependedOn = new String[] { "RpcSs", "Netman" };
        this.Installers.AddRange(new System.Configuration.Install.Installer[]{spi,si});
    }
}
