// Stand-in for the EMP add-on's player HUD handler: the plug-in finds it by assembly and type name
// and asks IsEMPed(); the host switches the EMP state.
namespace EOSExt.EMP.Impl.Handlers
{
    public class EMPPlayerHudHandler
    {
        public static EMPPlayerHudHandler Instance { get; set; }
        public bool Emped { get; set; }
        public bool IsEMPed() => Emped;
    }
}
