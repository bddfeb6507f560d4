/*
 * Lazily created process-wide singleton giving access to the Direct3D system, which wraps new
 * native engines and scriptlet loaders and releases engines. Destroy drops the instance, so the
 * next access builds a new one.
 */
namespace FXCoreNET
{
    public class FXSystems
    {
        static FXSystems instance;
        FXD3DSystem d3d = new FXD3DSystem();

        public static string AppName { get; set; }

        public static FXSystems Instance
        {
            get { return instance ?? (instance = new FXSystems()); }
        }

        public FXD3DSystem D3D
        {
            get { return d3d; }
        }

        public static void Destroy()
        {
            instance = null;
        }
    }

    public class FXD3DSystem
    {
        public unsafe FXEngine CreateEngine()
        {
            return new FXEngine(FXCore.CreateEngine());
        }

        public unsafe FXScriptletsLoader CreateScriptletsLoader()
        {
            return new FXScriptletsLoader(FXCore.CreateScriptletsLoader());
        }

        public unsafe void ReleaseEngine(ref FXEngine engine)
        {
            FXCore.ReleaseEngine(engine._getInternalObject());
            // Clears the caller's reference so the released engine can't be used through it.
            engine = null;
        }
    }
}
