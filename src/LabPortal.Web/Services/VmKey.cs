using System.Collections.ObjectModel;

namespace LabPortal.Web.Services;

/// <summary>A single VM id, passed where a list of VM ids is taken.</summary>
public sealed class VmKey : ReadOnlyCollection<int>
{
    public VmKey(int id) : base([id]) { }
}
