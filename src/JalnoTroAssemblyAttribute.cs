using System;

[AttributeUsage(AttributeTargets.Assembly)]
public class JalnoTroAssemblyAttribute : Attribute
{
    string _crmSolutionVersion;

    /// <summary>
    /// Holds the solution version; JalnoTroAction sends it in the User-Agent header.
    /// </summary>
    public JalnoTroAssemblyAttribute(string version)
    {
        this._crmSolutionVersion = version;
    }

    public string CRMSolutionVersion
    {
        get { return _crmSolutionVersion; }
    }
}
