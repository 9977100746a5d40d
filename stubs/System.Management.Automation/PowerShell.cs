// Plain stand-in for Windows PowerShell with its PnpDevice module and pnputil, which this host
// can't have: a script handed to it runs nothing, and Invoke returns no results.
namespace System.Management.Automation
{
    using System.Collections.ObjectModel;

    public class PowerShell : IDisposable
    {
        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddScript(string script)
        {
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            return new Collection<PSObject>();
        }

        public void Dispose()
        {
        }
    }

    public class PSObject
    {
    }
}
