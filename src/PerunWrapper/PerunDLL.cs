/*
 * Exposes the exported functions of Perun.dll to managed code as static P/Invoke declarations,
 * plus thin static wrappers and properties that forward to them. Every import uses the Cdecl
 * calling convention with SetLastError, and most return an int status that the wrappers either
 * pass back or drop. The property calls take no object or handle argument, so the current property
 * they read or write is held inside Perun.dll, and callers read and write its count, index, class
 * ID and value through the static properties. SceneUpdate shares a start time with SceneClock, so
 * a zero frame time can be replaced by seconds elapsed since its first call.
 */
using System;

using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PerunWrapper
{
    /// <summary>
    /// All members are static; the class holds no per-instance state and is used only through its
    /// type name.
    /// </summary>
    public class PerunDLL
    {
        /// <summary>
        /// Window is a native window handle passed as an int, and the bool arguments use default
        /// marshalling, so they arrive as 4-byte Win32 BOOL values. InitEngine is the managed entry
        /// that fills Window from a Control.
        /// </summary>
        [DllImport("Perun.dll", EntryPoint = "PerunEngineInit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_Init(int Window, bool fullScreen, bool editMode);

        /// <summary>
        /// Handle is passed by reference so the native side can write a value back into the
        /// caller's variable. Name is marshalled as an ANSI C string by the DllImport default. Type
        /// is a plain int, so a PVIEWPORTTYPE value has to be cast to fill it.
        /// </summary>
        [DllImport("Perun.dll", EntryPoint = "PerunEngineCreateViewportWindow", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_CreateViewportWindow(string Name, int Type, int hWnd, bool fullscreen, ref int Handle);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineRelease", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_Release();

        /// <summary>
        /// In the shown code this is reached only through SceneUpdate, which supplies either the
        /// caller's frame time or seconds since the first SceneUpdate call.
        /// </summary>
        [DllImport("Perun.dll", EntryPoint = "PerunEngineSceneUpdate", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_SceneUpdate(float t);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineSetCursorPos", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_SetCursorPos(int X, int Y);

        /// <summary>
        /// Dir is an int; CameraMove fills it by casting a CAMERAMOVE value.
        /// </summary>
        [DllImport("Perun.dll", EntryPoint = "PerunEngineCameraMove", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_CameraMove(int Dir, float Amount);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineClick", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_Click(int X, int Y, int Modifier);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineShowMic", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_ShowMic(bool bl);

        /// <summary>
        /// The second parameter is a raw pointer; the Render wrapper always passes null for it.
        /// </summary>
        [DllImport("Perun.dll", EntryPoint = "PerunEngineRender", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public unsafe extern static int PE_Render(bool bl, void* __unnamed001);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineLookAtNextNode", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static void PE_LookAtNextNode();

        [DllImport("Perun.dll", EntryPoint = "PerunEngineLookAtPreviousNode", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static void PE_LookAtPreviousNode();

        [DllImport("Perun.dll", EntryPoint = "PerunEngineLoadLevel", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_LoadLevel(string Path);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineUpdateViewportSize", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_UpdateViewportSize();

        /// <summary>
        /// The ref parameters let the native side write results into caller-owned variables. The
        /// int each returns is a status that the properties below discard.
        /// </summary>
        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetPropertyCLSID", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_GetPropertyCLSID(ref PTCLSID clsid);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetPropertyCount", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_GetPropertyCount(ref int count);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetPropertyIndex", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_GetPropertyIndex(ref int index);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineSetPropertyIndex", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_SetPropertyIndex(int index);

        /// <summary>
        /// These take a pointer to a pointer and no index, unlike PE_GetPropertyValueByIndex, so
        /// which property they report depends on state held in Perun.dll. The caller receives a
        /// native char pointer and must convert it to a string itself.
        /// </summary>
        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetPropertyName", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public unsafe extern static int PE_GetPropertyName(sbyte** name);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetPropertyValue", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public unsafe extern static int PE_GetPropertyValue(sbyte** value);

        /// <summary>
        /// value is a single sbyte pointer, so the caller passes a buffer address rather than the
        /// address of a pointer.
        /// </summary>
        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetPropertyValueByIndex", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public unsafe extern static int PE_GetPropertyValueByIndex(int index, sbyte* value);

        /// <summary>
        /// Output parameters typed IntPtr, here and in the calls below, are raw addresses the
        /// caller allocates. No size is passed, so the buffer must be large enough for whatever
        /// Perun.dll writes.
        /// </summary>
        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetPropertyValueByName", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_GetPropertyValueByName(string name, IntPtr value);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineSetPropertyValue", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_SetPropertyValue(string value);

        /// <summary>
        /// PTCLSID is passed by value as its underlying int, so the enum's numbers must match the
        /// class IDs Perun.dll expects.
        /// </summary>
        [DllImport("Perun.dll", EntryPoint = "PerunEngineSelectObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static void PE_SelectObject(PTCLSID clsid, string name);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineSelectChildObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static void PE_SelectChildObject(PTCLSID clsid, string name);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetSelectedObjectName", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_GetSelectedObjectName(IntPtr name);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetPropertyValueAsString", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_GetPropertyValueAsString(IntPtr value);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineLoadGeometry", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_LoadGeometry(string geom);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineCreateObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_CreateObject(PTCLSID clsid, int optionalID, IntPtr name);

        /// <summary>
        /// fsp picks a PTFILESYSPATH member, and Path is a caller buffer. The file-search imports
        /// are called directly; only CloseFileFind has a managed wrapper, and it drops its result.
        /// </summary>
        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetFirstFile", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_GetFirstFile(PTFILESYSPATH fsp, IntPtr Path);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetNextFile", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_GetNextFile(IntPtr Path);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineCloseFileFind", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_CloseFileFind();

        [DllImport("Perun.dll", EntryPoint = "PerunEngineInsertObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_InsertObject(string PropName, string ObjName, IntPtr NewName);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineRemoveObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_RemoveObject(string PropName, string ObjName);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineSaveObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_SaveObject(PTCLSID clsid, string Name);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineSwap", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_Swap(string Name, int idx1, int idx2);

        /// <summary>
        /// The native int result is marshalled straight into the enum; the SelectedObjectCLSID
        /// property returns it unchanged.
        /// </summary>
        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetSelectedObjectCLSID", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static PTCLSID PE_GetSelectedObjectCLSID();

        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetObjectsFileExtension", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static void PE_GetObjectsFileExtension(PTCLSID clsid, IntPtr fileExt);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static void PE_GetObject(PTCLSID clsid, string Name);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineSelectSun", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static int PE_SelectSun();

        /// <summary>
        /// Each pointer must address a writable float, such as a local taken with &amp; in an
        /// unsafe block. GetCameraPosition and GetCameraLookAt pass them through as is.
        /// </summary>
        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetCameraPositon", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public unsafe extern static void PE_GetCameraPositon(float* x, float* y, float* z);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetCameraLookAt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public unsafe extern static void PE_GetCameraLookAt(float* x, float* y, float* z);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetMapHeight", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static float PE_GetMapHeight(float x, float y);

        [DllImport("Perun.dll", EntryPoint = "PerunEngineWordToScreen", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public unsafe extern static int PE_WordToScreen(float* x, float* y);

        /// <summary>
        /// The C# name differs from the entry point, which EntryPoint maps. The bool result is
        /// marshalled from a 4-byte BOOL. clsid and no pick the object, and optionalID and name are
        /// pointers the native side can write through.
        /// </summary>
        [DllImport("Perun.dll", EntryPoint = "PerunEngineGetObjectInfo", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public unsafe extern static bool PE_GetInfo(PTCLSID clsid, int no, int* optionalID, sbyte** name);

        [DllImport("Perun.dll", EntryPoint = "PerunEnginePlayParticleSystem", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public extern static bool PE_PlayParticleSystem();

        /// <summary>
        /// c starts at 0 and the status is ignored, so a failed native call reads as a count of 0
        /// unless Perun.dll wrote to c before failing.
        /// </summary>
        public static int PropertyCount
        {
            get
            {
                int c = 0;
                PE_GetPropertyCount(ref c);
                return c;
            }
        }

        /// <summary>
        /// Reading follows the same pattern as PropertyCount. Setting forwards to
        /// PE_SetPropertyIndex and discards its status, so a rejected index raises no managed
        /// error.
        /// </summary>
        public static int PropertyIndex
        {
            get
            {
                int c = 0;
                PE_GetPropertyIndex(ref c);
                return c;
            }
            set
            {
                PE_SetPropertyIndex(value);
            }
        }

        public static PTCLSID PropertyCLSID
        {
            get
            {
                // CLSID_NOMATTER (0) is what comes back if the native call leaves clsid untouched.
                PTCLSID clsid = PTCLSID.CLSID_NOMATTER;
                PE_GetPropertyCLSID(ref clsid);
                return clsid;
            }
        }

        /// <summary>
        /// Write-only: there is no getter, so current values are read through the
        /// PE_GetPropertyValue imports instead. The string goes to Perun.dll as an ANSI C string,
        /// and the status is dropped.
        /// </summary>
        public static string PropertyValue
        {
            set
            {
                PE_SetPropertyValue(value);
            }
        }

        public static PTCLSID SelectedObjectCLSID
        {
            get
            {
                return PE_GetSelectedObjectCLSID();
            }
        }


        public delegate void ObjectSelectionChangedHandlerRoutine();

        /// <summary>
        /// Set by StartEngine but never read.
        /// </summary>
        private static bool initialised = false;
        private static string oldSelectedObjectName;

        /// <summary>
        /// Does not call into Perun.dll; InitEngine is the wrapper that calls PE_Init.
        /// </summary>
        public static void StartEngine()
        {
            initialised = true;
        }

        /// <summary>
        /// CameraMove sends these values unchanged as ints, so renumbering a member changes which
        /// native movement it triggers.
        /// </summary>
        public enum CAMERAMOVE
        {
            CMM_UP = 119,
            CMM_DOWN = 115,
            CMM_RIGHT = 100,
            CMM_LEFT = 97,
            CMM_ZOOMIN = 116,
            CMM_ZOOMOUT = 103,
            CMM_CW = 104,
            CMM_CCW = 102
        }

        /// <summary>
        /// These numbers cross the native boundary as ints in both directions, as arguments and as
        /// PE_GetSelectedObjectCLSID's return, so they must stay in step with Perun.dll.
        /// CLSID_UNDEFINED is -1, outside the 0 to 28 run of the other members.
        /// </summary>
        public enum PTCLSID
        {
            CLSID_UNDEFINED = -1,
            CLSID_REGION = 28,
            CLSID_TRIGGER_ACTION = 27,
            CLSID_TRIGGER_GLYPH = 26,
            CLSID_TRIGGER_FUNCTION = 25,
            CLSID_SOUND = 24,
            CLSID_MAP = 23,
            CLSID_ENTITY = 22,
            CLSID_PARTICLE_EMITER = 21,
            CLSID_PARTICLE_SYSTEM = 20,
            CLSID_TEXTURE = 19,
            CLSID_SHADER = 18,
            CLSID_MATERIAL = 17,
            CLSID_TRIGGER = 16,
            CLSID_MESH = 15,
            CLSID_TEXT = 14,
            CLSID_COLORRGBA = 13,
            CLSID_COLORRGB = 12,
            CLSID_MATRIX4 = 11,
            CLSID_MATRIX3 = 10,
            CLSID_VECTOR4 = 9,
            CLSID_VECTOR3 = 8,
            CLSID_STLSTRING = 7,
            CLSID_CSTRING = 6,
            CLSID_OBJNAME = 5,
            CLSID_BOOL = 4,
            CLSID_REAL = 3,
            CLSID_INTEGER = 2,
            CLSID_UINTEGER = 1,
            CLSID_NOMATTER = 0
        }

        /// <summary>
        /// Passed by value to PE_GetFirstFile. PFSP_FORCE_ULONG sits at int.MaxValue, the top of
        /// the int range this enum is stored in.
        /// </summary>
        public enum PTFILESYSPATH
        {
            PFSP_FORCE_ULONG = int.MaxValue,
            PFSP_REGION = 24,
            PFSP_TRIGGERGLYPH = 23,
            PFSP_TRIGGERFUNCTION = 22,
            PFSP_TRIGGER = 21,
            PFSP_MOVIE = 20,
            PFSP_PARTICLE_EMITERS = 19,
            PFSP_PARTICLE_SYSTEMS = 18,
            PFSP_SHADERS = 17,
            PFSP_MATERIALS = 16,
            PFSP_MAPS_SINGLE = 15,
            PFSP_MAPS_MULTI = 14,
            PFSP_MAPS = 13,
            PFSP_ENTITIES = 12,
            PFSP_SFX = 11,
            PFSP_MUSIC = 10,
            PFSP_SCRIPT = 9,
            PFSP_MESH = 8,
            PFSP_ANIM = 7,
            PFSP_GEOMETRY = 6,
            PFSP_TEXTURE = 5,
            PFSP_SAVEGAME = 4,
            PFSP_BIN = 3,
            PFSP_DATA = 2,
            PFSP_ROOT = 1,
            PFSP_NOTDEFINED = 0
        }

        /// <summary>
        /// No import takes this enum directly, because PE_CreateViewportWindow's Type is an int, so
        /// callers cast. The values start at 1, so default(PVIEWPORTTYPE) is 0 and matches no named
        /// member.
        /// </summary>
        public enum PVIEWPORTTYPE
        {
            PVT_FORCE_ULONG = int.MaxValue,
            PVT_RIGHT = 8,
            PVT_LEFT = 7,
            PVT_BOTTOM = 6,
            PVT_TOP = 5,
            PVT_BACK = 4,
            PVT_FRONT = 3,
            PVT_CUSTOM = 2,
            PVT_CAMERA = 1
        }

        /// <summary>
        /// Reading ctrl.Handle creates the control's window handle if it does not exist yet. The
        /// explicit IntPtr-to-int cast throws OverflowException in a 64-bit process when the handle
        /// does not fit in 32 bits. PE_Init's status is returned unchanged.
        /// </summary>
        public static int InitEngine(Control ctrl, bool fullScreen, bool editMode)
        {
            return PE_Init((int)ctrl.Handle, fullScreen, editMode);
        }

        public static int Release()
        {
            return PE_Release();
        }

        public static int LoadLevel(string path)
        {
            return PE_LoadLevel(path);
        }

        public static int SetCursorPos(int x, int y)
        {
            return PE_SetCursorPos(x, y);
        }

        public static int CameraMove(CAMERAMOVE cm, float amount)
        {
            return PE_CameraMove((int)cm, amount);
        }

        public static int Click(int x, int y, int modifier)
        {
            return PE_Click(x, y, modifier);
        }

        public static int ShowMic(bool bl)
        {
            return PE_ShowMic(bl);
        }

        /// <summary>
        /// Callers cannot supply the native pointer argument through this wrapper, because it is
        /// always null here.
        /// </summary>
        public static unsafe int Render(bool bl)
        {
            return PE_Render(bl, null);
        }

        /// <summary>
        /// PE_UpdateViewportSize's status is discarded.
        /// </summary>
        public static void UpdateViewportSize()
        {
            PE_UpdateViewportSize();
        }

        public static int LoadGeometry(string geom)
        {
            return PE_LoadGeometry(geom);
        }

        public static void LookAtNextNode()
        {
            PE_LookAtNextNode();
        }

        public static void LookAtPreviousNode()
        {
            PE_LookAtPreviousNode();
        }

        public static void SelectObject(PTCLSID clsid, string name)
        {
            PE_SelectObject(clsid, name);
        }

        public static void SelectChildObject(PTCLSID clsid, string name)
        {
            PE_SelectChildObject(clsid, name);
        }

        /// <summary>
        /// This and the next three wrappers drop the int status of their native calls.
        /// </summary>
        public static void CloseFileFind()
        {
            PE_CloseFileFind();
        }

        public static void Swap(string name, int idx1, int idx2)
        {
            PE_Swap(name, idx1, idx2);
        }

        public static void RemoveObject(string propName, string objName)
        {
            PE_RemoveObject(propName, objName);
        }

        public static void SaveObject(PTCLSID clsid, string Name)
        {
            PE_SaveObject(clsid, Name);
        }

        public static void SceneUpdate(float FrameTime)
        {
            // Bit 0 of SceneClock.initFlags marks that the start time has been taken. The first
            // call records timeGetTime, and every later call reuses that value.
            if ((SceneClock.initFlags & 1) == 0)
            {
                SceneClock.initFlags |= 1;
                SceneClock.startTime = SceneClock.timeGetTime();
            }

            // Any nonzero FrameTime, negative included, goes straight to the engine. Zero means
            // time since the first SceneUpdate call is sent instead.
            if (FrameTime != 0)
            {
                PE_SceneUpdate(FrameTime);
            }
            else
            {
                // The uint millisecond difference is converted to float, and the 0.001 factor
                // turns it into seconds. Example: a startTime of 10000 and a current time of 12500
                // give 2500, sent as 2.5. In the default unchecked context the uint subtraction
                // still gives the right difference after one wrap of timeGetTime. This is time
                // since the first call, not since the previous one, so the value keeps growing.
                FrameTime = SceneClock.timeGetTime() - SceneClock.startTime;
                PE_SceneUpdate(FrameTime * 0.001f);
            }
        }

        /// <summary>
        /// Forwards to PerunEngineGetObject; that import returns void, so there is no status to
        /// pass back.
        /// </summary>
        public static void GetOriginalObject(PTCLSID clsid, string objName)
        {
            PE_GetObject(clsid, objName);
        }

        /// <summary>
        /// PE_SelectSun's int status is dropped.
        /// </summary>
        public static void SelectSun()
        {
            PE_SelectSun();
        }

        public static unsafe void GetCameraPosition(float* x, float* y, float* z)
        {
            PE_GetCameraPositon(x, y, z);
        }

        public static unsafe void GetCameraLookAt(float* x, float* y, float* z)
        {
            PE_GetCameraLookAt(x, y, z);
        }

        /// <summary>
        /// The native float is returned as is; this call has no status code.
        /// </summary>
        public static float GetMapHeight(float x, float y)
        {
            return PE_GetMapHeight(x, y);
        }

        /// <summary>
        /// PE_WordToScreen's status is dropped, and x and y are passed straight through, so the
        /// caller owns both floats.
        /// </summary>
        public static unsafe void WordToScreen(float* x, float* y)
        {
            PE_WordToScreen(x, y);
        }

        /// <summary>
        /// The bool that PE_PlayParticleSystem returns is discarded.
        /// </summary>
        public static void PlayParticleSystem()
        {
            PE_PlayParticleSystem();
        }
    }
}
