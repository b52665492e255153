/*
 * Runs the preview host form on its own STA thread with a message loop and calls it from the test
 * thread through the two service interfaces it implements. Work on controls is marshalled with
 * Invoke, and the UI thread ending is the sign that the host has closed. One test covers preview,
 * resize, plot, print and unload on a single host. Others check that an empty unload closes the
 * host and that the owner-process check keeps or closes it. A last test drives a wrapper control's
 * save events directly, with no host.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Connectivity.EDMDwfWrapper;
using Connectivity.Explorer.Document;
using Connectivity.PreviewHandler;
using DwfViewer;
using Xunit;

namespace Net48.Tests
{
    public class PreviewHostTests
    {
        // Builds the form as Main does, on a UI thread of its own, and returns once its window exists.
        static PreviewForm StartHost(out Thread ui)
        {
            // The form is assigned on the UI thread and read here only after the wait below, which
            // orders the two.
            PreviewForm form = null;
            ManualResetEvent created = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                form = new PreviewForm();
                // Invoke needs a window handle, so the wait is tied to HandleCreated and not to
                // the constructor.
                form.HandleCreated += (s, e) => created.Set();
                // Application.Run blocks until the form closes, so tests Join this thread to learn
                // that the host closed.
                Application.Run(form);
            });
            // Windows Forms expects its UI thread to be single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The 30-second limit makes a host that never creates its window fail instead of
            // hanging the run.
            Assert.True(created.WaitOne(TimeSpan.FromSeconds(30)));
            return form;
        }

        static string NewDwf()
        {
            // A GUID name keeps repeated or parallel runs from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dwf");
            File.WriteAllBytes(path, new byte[] { 0x28, 0x44, 0x57, 0x46 });
            return path;
        }

        [Fact]
        public void Preview_resize_plot_and_unload_through_the_services()
        {
            Thread ui;
            PreviewForm form = StartHost(out ui);
            IDwfPreviewService preview = form;
            IDesignReviewPlotService plot = form;
            // The parent is created and shown on the UI thread so that its handle belongs to that
            // thread; the handle is then given to Preview as the window to host in.
            Form parent = (Form)form.Invoke(new Func<Form>(() => { Form f = new Form(); f.Show(); return f; }));
            string file = NewDwf();

            // The current process id is recorded as the owner; the client-check test shows that a
            // live owner keeps the host open.
            Assert.True(preview.Ping(System.Diagnostics.Process.GetCurrentProcess().Id));
            IAsyncResult resized = null;
            // The callback sets resized, and the next line reads it at once, so BeginResize must
            // call back before it returns.
            preview.BeginResize(10, 10, r => resized = r, "state");
            Assert.Equal("state", resized.AsyncState);
            preview.EndResize(resized);
            preview.Preview(file, (IntPtr)form.Invoke(new Func<IntPtr>(() => parent.Handle)), 320, 240);

            // The wrapper is expected two levels down: the first child of the parent's first
            // child.
            DwfWrapperControl wrapper = (DwfWrapperControl)form.Invoke(new Func<Control>(() => parent.Controls[0].Controls[0]));
            Assert.Equal(file, wrapper.SourceFile);
            Assert.Equal(new Size(320, 240), parent.Controls[0].Size);
            // Null callback and state are accepted, and the container must already be 400×300 when
            // the call returns.
            preview.BeginResize(400, 300, null, null);
            Assert.Equal(new Size(400, 300), (Size)form.Invoke(new Func<Size>(() => parent.Controls[0].Size)));

            plot.SetDwfWrapperControlsExpressViewerControlSourcePath(file);
            plot.WaitForPageLoaded();
            plot.SetCurrentSection("Sheet 1");
            plot.SetCurrentPage("Page 1");
            Assert.Equal("ePlot", plot.GetCurrentSectionTypeName());
            plot.SetViewRect(1, 2, 30, 40);
            double left, bottom, right, top;
            plot.GetViewRect(out left, out bottom, out right, out top);
            // The view rectangle is read back exactly as set, in left, bottom, right, top order.
            Assert.Equal(new[] { 1.0, 2, 30, 40 }, new[] { left, bottom, right, top });
            plot.ApplyColorSetting_BlackAndWhite();
            plot.SetPaperColorToWhite();
            string bitmap = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bmp");
            plot.SaveToBitmap(bitmap, 300, 200);
            using (Bitmap image = new Bitmap(bitmap))
            {
                Assert.Equal(new Size(300, 200), image.Size);
                // After the black-and-white setting and white paper, the centre pixel of the
                // 300×200 image, at 150,100, must be white.
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(150, 100).ToArgb());
            }
            plot.Print(file, 0, 30, 0, 40, 30, 40, false, "A4", "Plotter", 1, 2, true);
            // PrintDevice.Jobs records each print; the copies value is compared as a short because
            // a boxed int would not equal it.
            PrintJob job = PrintDevice.Jobs.Last();
            Assert.Equal(new object[] { file, "Plotter", "A4", (short)2, true }, new object[] { job.Document, job.Device, job.Paper, job.Copies, job.BlackAndWhite });

            preview.Unload();
            // Unload must end the message loop; SourceFile is then read on this thread because the
            // UI thread is gone.
            Assert.True(ui.Join(TimeSpan.FromSeconds(30)));
            Assert.Equal("", wrapper.SourceFile);
        }

        [Fact]
        public void Unload_with_nothing_loaded_closes_the_host()
        {
            Thread ui;
            IDesignReviewPlotService plot = StartHost(out ui);

            // Unload through the plot interface closes the host even when no file was ever
            // previewed.
            plot.Unload();

            Assert.True(ui.Join(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void Client_check_keeps_the_host_while_the_owner_runs_and_closes_it_after()
        {
            Thread ui;
            PreviewForm form = StartHost(out ui);
            IDwfPreviewService preview = form;
            // The timer handler is private, so it is found by reflection and run once on the UI
            // thread with a null sender instead of waiting for the timer.
            MethodInfo tick = typeof(PreviewForm).GetMethod("timerCheckRunClient_Tick", BindingFlags.NonPublic | BindingFlags.Instance);
            Action check = () => form.Invoke(new Action(() => tick.Invoke(form, new object[] { null, EventArgs.Empty })));

            preview.Ping(System.Diagnostics.Process.GetCurrentProcess().Id);
            check();
            // With a live owner, the host must still be running half a second after the check.
            Assert.False(ui.Join(500));

            // int.MaxValue serves as an owner id with no running process, so the next check must
            // close the host.
            preview.Ping(int.MaxValue);
            check();
            Assert.True(ui.Join(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void A_save_runs_unless_the_begin_reply_stops_it_and_a_read_only_viewer_fails()
        {
            string source = NewDwf();
            string target = source + ".saved.dwf";
            DwfWrapperControl wrapper = new DwfWrapperControl();
            // Only the true viewer can save; the false viewer created later is expected to fail.
            wrapper.CreateViewer(true);
            wrapper.SourceFile = source;
            wrapper.Dirty = true;
            string outcome = "";
            // Continue follows outcome: the first save, with outcome empty, is stopped; once
            // outcome is "stopped", saves proceed.
            wrapper.BeginSaveFile += (s, e) => e.Continue = outcome != "";
            wrapper.SaveFileComplete += (s, e) => outcome = "complete " + e.FileName;
            wrapper.SaveFileFailed += (s, e) => outcome = "failed " + e.FileName;

            wrapper.Save(true, target);
            // A stopped save writes no file.
            Assert.False(File.Exists(target));
            outcome = "stopped";
            wrapper.Save(true, target);
            Assert.Equal("complete " + target, outcome);
            Assert.True(File.Exists(target));
            // A completed save clears Dirty.
            Assert.False(wrapper.Dirty);

            wrapper.CreateViewer(false);
            wrapper.SourceFile = source;
            // The target now exists from the earlier save; with the false viewer, the save must
            // raise SaveFileFailed.
            wrapper.Save(true, target);
            Assert.Equal("failed " + target, outcome);
        }
    }
}
