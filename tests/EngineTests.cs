using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PerunWrapper;
using Xunit;

namespace PerunWrapper.Tests
{
    /// <summary>
    /// Starting the engine on a window and driving frames, through PerunDLL on the engine stand-in.
    /// </summary>
    public class EngineTests
    {
        [DllImport("Perun.dll")]
        private static extern float PerunStandInSceneTime();

        public EngineTests()
        {
            PerunDLL.Release();
        }

        [Fact]
        public void StartsAndStopsTheEngineOnAWindow()
        {
            using (Panel panel = new Panel())
            {
                PerunDLL.StartEngine();
                Assert.Equal(0, PerunDLL.InitEngine(panel, false, true));
                int handle = 0;
                Assert.Equal(0, PerunDLL.PE_CreateViewportWindow("Top", (int)PerunDLL.PVIEWPORTTYPE.PVT_TOP, (int)panel.Handle, false, ref handle));
                Assert.NotEqual(0, handle);
                PerunDLL.UpdateViewportSize();
                Assert.Equal(0, PerunDLL.Release());
                Assert.Equal(-1, PerunDLL.Render(true));
            }
        }

        [Fact]
        public void DrivesFramesWithTheGivenTimeOrTheClock()
        {
            using (Panel panel = new Panel())
            {
                PerunDLL.InitEngine(panel, false, true);
                PerunDLL.SceneUpdate(0.25f);
                Assert.Equal(0.25f, PerunStandInSceneTime());
                PerunDLL.SceneUpdate(0);
                float first = PerunStandInSceneTime();
                Thread.Sleep(300);
                PerunDLL.SceneUpdate(0);
                Assert.InRange(PerunStandInSceneTime() - first, 0.25f, 0.6f);
                Assert.Equal(0, PerunDLL.Render(true));
            }
        }
    }
}
