/*
 * Runs each PerunDLL call against the engine library, with one xUnit fact per area of the API.
 * Each test instance makes a random temporary folder and sets it as the current directory, so
 * files a test writes with relative paths are found by the engine and deleted afterwards. The
 * engine is released both in the constructor and in Dispose, so no test starts with an engine that
 * another test initialised. The helpers Text, Position and LookAt wrap the pointer-based calls and
 * turn their results into strings and float arrays.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PerunWrapper;
using Xunit;
using static PerunWrapper.PerunDLL;

namespace PerunWrapper.Tests
{
    /// <summary>
    /// Each job of PerunDLL, through the engine stand-in, in a temporary folder that is the
    /// engine's data folder.
    /// </summary>
    public class PerunDLLTests : IDisposable
    {
        /// <summary>
        /// The tests depend on this content. Tower has three properties in the order Position,
        /// Guards, Health. Terrain's Height gives a map height of 12.5. Tower, Keeper and Sun sit
        /// at (1,2,3), (4,5,6) and (7,8,9). Smoke is the only particle system.
        /// </summary>
        private const string Level =
            "23 1 Terrain\n\tHeight 3 12.5\n" +
            "22 2 Tower\n\tPosition 8 1 2 3\n\tGuards 5 Sun Keeper\n\tHealth 2 100\n" +
            "22 3 Keeper\n\tPosition 8 4 5 6\n" +
            "24 4 Sun\n\tPosition 8 7 8 9\n" +
            "20 5 Smoke\n";

        /// <summary>
        /// Reads the scene time that SceneUpdate advanced, so the frame-timing test can check it.
        /// </summary>
        [DllImport("Perun.dll")]
        private static extern float PerunStandInSceneTime();

        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Captured at construction so that Dispose can restore it after the test has changed it.
        /// </summary>
        private readonly string oldDirectory = Environment.CurrentDirectory;
        private readonly Panel panel = new Panel();

        public PerunDLLTests()
        {
            Release();
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            Release();
            panel.Dispose();
            Environment.CurrentDirectory = oldDirectory;
            // Deletes recursively, which also removes files the engine wrote, such as Tower.entity
            // and the maps folder.
            Directory.Delete(folder, true);
        }

        private int LoadTestLevel()
        {
            File.WriteAllText("level.txt", Level);
            // The file is written by relative name but passed to the engine as an absolute path.
            return LoadLevel(Path.Combine(folder, "level.txt"));
        }

        /// <summary>
        /// Calls the engine with a buffer for its text; null when it answers other than 0.
        /// </summary>
        private static string Text(Func<IntPtr, int> call)
        {
            // The engine's text must fit in 1024 bytes. The buffer is freed in finally even when
            // the call throws.
            IntPtr buffer = Marshal.AllocHGlobal(1024);
            try
            {
                // The buffer is read only on a 0 answer. A null result is how the file-browsing
                // test detects the end of the list.
                return call(buffer) == 0 ? Marshal.PtrToStringAnsi(buffer) : null;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static unsafe float[] Position()
        {
            float x, y, z;
            GetCameraPosition(&x, &y, &z);
            return new[] { x, y, z };
        }

        private static unsafe float[] LookAt()
        {
            float x, y, z;
            GetCameraLookAt(&x, &y, &z);
            return new[] { x, y, z };
        }

        [Fact]
        public void StartsAndStopsTheEngineOnAWindow()
        {
            StartEngine();
            Assert.Equal(0, InitEngine(panel, false, true));
            int handle = 0;
            Assert.Equal(0, PE_CreateViewportWindow("Top", (int)PVIEWPORTTYPE.PVT_TOP, (int)panel.Handle, false, ref handle));
            Assert.NotEqual(0, handle);
            UpdateViewportSize();
            Assert.Equal(0, Release());
            // After Release, Render is expected to answer -1.
            Assert.Equal(-1, Render(true));
        }

        [Fact]
        public void DrivesFramesWithTheGivenTimeOrTheClock()
        {
            InitEngine(panel, false, true);
            SceneUpdate(0.25f);
            Assert.Equal(0.25f, PerunStandInSceneTime());
            SceneUpdate(0);
            float first = PerunStandInSceneTime();
            Thread.Sleep(300);
            SceneUpdate(0);
            // After a 300 ms sleep, the clock-driven update should advance the scene by 0.25 to
            // 0.6 seconds, which allows for timer slack.
            Assert.InRange(PerunStandInSceneTime() - first, 0.25f, 0.6f);
            Assert.Equal(0, Render(true));
        }

        [Fact]
        public void LoadsLevelsAndGeometry()
        {
            Assert.Equal(-1, LoadLevel(Path.Combine(folder, "missing.txt")));
            Assert.Equal(0, LoadTestLevel());
            SelectObject(PTCLSID.CLSID_ENTITY, "Keeper");
            Assert.Equal(PTCLSID.CLSID_ENTITY, SelectedObjectCLSID);

            // An empty mesh file is accepted and is selected by its file name without the
            // extension.
            File.WriteAllText("rock.mesh", "");
            Assert.Equal(-1, LoadGeometry(Path.Combine(folder, "missing.mesh")));
            Assert.Equal(0, LoadGeometry(Path.Combine(folder, "rock.mesh")));
            SelectObject(PTCLSID.CLSID_MESH, "rock");
            Assert.Equal(PTCLSID.CLSID_MESH, SelectedObjectCLSID);
        }

        [Fact]
        public void MovesAndTurnsTheCamera()
        {
            Assert.Equal(0, CameraMove(CAMERAMOVE.CMM_UP, 1f));
            Assert.Equal(new[] { 0f, 1f, 0f }, Position());
            CameraMove(CAMERAMOVE.CMM_DOWN, 0.5f);
            CameraMove(CAMERAMOVE.CMM_RIGHT, 2f);
            CameraMove(CAMERAMOVE.CMM_LEFT, 0.5f);
            CameraMove(CAMERAMOVE.CMM_ZOOMIN, 4f);
            CameraMove(CAMERAMOVE.CMM_ZOOMOUT, 1f);
            // The camera starts at the origin. Up 1 and down 0.5 give y = 0.5, right 2 and left
            // 0.5 give x = 1.5, and zoom in 4 and out 1 give z = 3.
            Assert.Equal(new[] { 1.5f, 0.5f, 3f }, Position());

            Assert.Equal(0, CameraMove(CAMERAMOVE.CMM_CW, (float)Math.PI / 2));
            Assert.Equal(new[] { 1.5f, 0.5f, 3f }, Position());
            // Turning leaves the position alone. After a quarter turn clockwise, the camera looks
            // one unit along +x, and after turning back it looks one unit along +z. Values are
            // rounded because sine and cosine of π/2 are inexact in float.
            Assert.Equal(new[] { 2.5, 0.5, 3 }, LookAt().Select(v => Math.Round(v, 4)));
            CameraMove(CAMERAMOVE.CMM_CCW, (float)Math.PI / 2);
            Assert.Equal(new[] { 1.5, 0.5, 4 }, LookAt().Select(v => Math.Round(v, 4)));
        }

        [Fact]
        public void AimsAtTheLevelsNodesInTurn()
        {
            LoadTestLevel();
            LookAtNextNode();
            Assert.Equal(new[] { 1f, 2f, 3f }, LookAt());
            LookAtNextNode();
            Assert.Equal(new[] { 4f, 5f, 6f }, LookAt());
            LookAtPreviousNode();
            Assert.Equal(new[] { 1f, 2f, 3f }, LookAt());
            LookAtPreviousNode();
            // Previous from the first node wraps to Sun, and the next assert shows next from Sun
            // wraps back to Tower. Terrain and Smoke are never aimed at.
            Assert.Equal(new[] { 7f, 8f, 9f }, LookAt());
            LookAtNextNode();
            Assert.Equal(new[] { 1f, 2f, 3f }, LookAt());
        }

        [Fact]
        public unsafe void TakesViewportInputAndConvertsCoordinates()
        {
            Assert.Equal(-1, SetCursorPos(10, 20));
            // Input calls are expected to answer -1 until InitEngine binds a window.
            Assert.Equal(-1, Click(10, 20, 0));
            InitEngine(panel, false, true);
            Assert.Equal(0, SetCursorPos(10, 20));
            Assert.Equal(0, Click(10, 20, 0));

            CameraMove(CAMERAMOVE.CMM_RIGHT, 2f);
            CameraMove(CAMERAMOVE.CMM_UP, 1f);
            float x = 5, y = 5;
            WordToScreen(&x, &y);
            // With the camera at x 2, y 1, the world point (5, 5) maps to (5−2, 5−1) = (3, 4).
            Assert.Equal(new[] { 3f, 4f }, new[] { x, y });

            LoadTestLevel();
            Assert.Equal(12.5f, GetMapHeight(0, 0));
        }

        [Fact]
        public unsafe void SelectsObjects()
        {
            LoadTestLevel();
            SelectObject(PTCLSID.CLSID_ENTITY, "Tower");
            Assert.Equal(PTCLSID.CLSID_ENTITY, SelectedObjectCLSID);
            Assert.Equal("Tower", Text(PE_GetSelectedObjectName));

            SelectChildObject(PTCLSID.CLSID_NOMATTER, "Keeper");
            Assert.Equal("Keeper", Text(PE_GetSelectedObjectName));
            SelectChildObject(PTCLSID.CLSID_NOMATTER, "Tower");
            // Tower is not found as a child of the selected Keeper, so the selection stays on
            // Keeper.
            Assert.Equal("Keeper", Text(PE_GetSelectedObjectName));

            SelectSun();
            Assert.Equal("Sun", Text(PE_GetSelectedObjectName));
            SelectObject(PTCLSID.CLSID_NOMATTER, "Nobody");
            Assert.Equal(PTCLSID.CLSID_UNDEFINED, SelectedObjectCLSID);

            int id;
            sbyte* name;
            Assert.True(PE_GetInfo(PTCLSID.CLSID_ENTITY, 1, &id, &name));
            Assert.Equal(3, id);
            Assert.Equal("Keeper", new string(name));
            // Index 1 among the level's entities is Keeper with id 3. Index 2 is past both
            // entities, so the call answers false.
            Assert.False(PE_GetInfo(PTCLSID.CLSID_ENTITY, 2, &id, &name));
        }

        [Fact]
        public unsafe void ReadsAndEditsPropertiesOfTheSelectedObject()
        {
            LoadTestLevel();
            SelectObject(PTCLSID.CLSID_ENTITY, "Tower");
            Assert.Equal(3, PropertyCount);
            // Index 2 is Health, the third property of Tower. Index 0, read below, is Position.
            PropertyIndex = 2;
            Assert.Equal(2, PropertyIndex);
            Assert.Equal(PTCLSID.CLSID_INTEGER, PropertyCLSID);
            sbyte* text;
            PE_GetPropertyName(&text);
            Assert.Equal("Health", new string(text));
            PE_GetPropertyValue(&text);
            Assert.Equal("100", new string(text));
            // PE_GetPropertyValueByIndex writes into a buffer the caller supplies, so one is
            // allocated on the stack.
            sbyte* buffer = stackalloc sbyte[256];
            PE_GetPropertyValueByIndex(0, buffer);
            Assert.Equal("1 2 3", new string(buffer));
            Assert.Equal("Sun Keeper", Text(value => PE_GetPropertyValueByName("Guards", value)));

            // The setter writes to the current property, still index 2 (Health).
            PropertyValue = "75";
            Assert.Equal("75", Text(PE_GetPropertyValueAsString));
        }

        [Fact]
        public void PropertiesAnswerZeroWithNothingSelected()
        {
            LoadTestLevel();
            SelectObject(PTCLSID.CLSID_NOMATTER, "Nobody");
            Assert.Equal(0, PropertyCount);
            Assert.Equal(0, PropertyIndex);
            // With nothing selected, the property calls answer zero and CLSID_NOMATTER instead of
            // failing.
            Assert.Equal(PTCLSID.CLSID_NOMATTER, PropertyCLSID);
        }

        [Fact]
        public void CreatesObjectsAndEditsTheirLists()
        {
            LoadTestLevel();
            Assert.Equal("Object6", Text(name => PE_CreateObject(PTCLSID.CLSID_MATERIAL, 7, name)));
            SelectObject(PTCLSID.CLSID_MATERIAL, "Object6");
            Assert.Equal(PTCLSID.CLSID_MATERIAL, SelectedObjectCLSID);

            SelectObject(PTCLSID.CLSID_ENTITY, "Tower");
            // The insert writes the new entry's name into the buffer.
            Assert.Equal("Object6", Text(newName => PE_InsertObject("Guards", "Object6", newName)));
            Swap("Guards", 0, 2);
            RemoveObject("Guards", "Keeper");
            // Guards starts as "Sun Keeper". Inserting appends to give Sun Keeper Object6.
            // Swapping 0 and 2 gives Object6 Keeper Sun, and removing Keeper leaves "Object6 Sun".
            Assert.Equal("Object6 Sun", Text(value => PE_GetPropertyValueByName("Guards", value)));
        }

        [Fact]
        public void SavesRestoresAndBrowsesFiles()
        {
            // PE_GetObjectsFileExtension returns no status, so the lambda answers 0 to satisfy
            // Text.
            Assert.Equal(".material", Text(ext => { PE_GetObjectsFileExtension(PTCLSID.CLSID_MATERIAL, ext); return 0; }));

            LoadTestLevel();
            SaveObject(PTCLSID.CLSID_ENTITY, "Tower");
            Assert.True(File.Exists("Tower.entity"));
            SelectObject(PTCLSID.CLSID_ENTITY, "Tower");
            PropertyIndex = 2;
            PropertyValue = "5";
            GetOriginalObject(PTCLSID.CLSID_ENTITY, "Tower");
            // Tower was saved before Health was set to 5, so GetOriginalObject brings back the
            // saved value 100.
            Assert.Equal("100", Text(PE_GetPropertyValueAsString));

            Directory.CreateDirectory("maps");
            File.WriteAllText("maps/a.lvl", "");
            File.WriteAllText("maps/b.lvl", "");
            string first = Text(path => PE_GetFirstFile(PTFILESYSPATH.PFSP_MAPS, path));
            string next = Text(PE_GetNextFile);
            // Once both files have been returned, the next call answers non-zero, which Text turns
            // into null.
            Assert.Null(Text(PE_GetNextFile));
            Text(path => PE_GetFirstFile(PTFILESYSPATH.PFSP_MAPS, path));
            CloseFileFind();
            // CloseFileFind ends a search that has just restarted, so no further file comes back.
            Assert.Null(Text(PE_GetNextFile));
            // The order of the returned files is not fixed, so the names are sorted before
            // comparing.
            Assert.Equal(new[] { "a.lvl", "b.lvl" }, new[] { first, next }.OrderBy(name => name));
        }

        [Fact]
        public void ShowsTheMicAndPlaysOnlyParticleSystems()
        {
            Assert.Equal(-1, ShowMic(true));
            InitEngine(panel, false, true);
            Assert.Equal(0, ShowMic(true));

            LoadTestLevel();
            SelectObject(PTCLSID.CLSID_PARTICLE_SYSTEM, "Smoke");
            Assert.True(PE_PlayParticleSystem());
            PlayParticleSystem();
            SelectObject(PTCLSID.CLSID_ENTITY, "Tower");
            // Playback is expected to succeed only while a particle system is selected, not an
            // entity.
            Assert.False(PE_PlayParticleSystem());
        }
    }
}
