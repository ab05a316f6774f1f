/*
 * Round-trips the settings and the monitoring layout through files in a temporary folder, and
 * checks what a missing file or an unwritable path gives. It also checks which standard size the
 * resolution validator picks for two requested sizes. Each test instance works in its own random
 * folder, which is deleted afterwards.
 */
using System;
using System.IO;
using System.Windows;
using Xunit;

namespace HipEye2.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and calls Dispose after it, so each test gets
        /// a fresh folder that is then removed.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public void Dispose()
        {
            if(Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        [Fact]
        public void SavedSettingsLoadWithEveryFieldAndCamera()
        {
            // Neither the file nor its folder exists yet, so Load gives defaults but keeps the
            // path. Save then creates the HipEye2 folder.
            string path = Path.Combine(_folder, "HipEye2", "Settings.xml");
            SettingsData settings = SettingsData.Load(path);
            settings.resolutionIndex = 3;
            settings.resolutionX = 640;
            settings.framerate = 15;
            settings.monitoringSlotsX = 4;
            settings.monitoringPositionX = 12.5;
            settings.monitoringIsMaximazed = true;
            settings.multipleCameraWindows = true;
            settings.callListenerPort = 9008;
            CameraSettings door = new CameraSettings("127.0.0.1:8443", "Door", true, "admin", "pw", true);
            door._title = "Front door";
            door._cameraResolution = "1280x960";
            door._left = 10;
            door._top = 20.5;
            settings.cameras.Add(door);
            settings.cameras.Add(new CameraSettings("127.0.0.1", "", false, null, null, false));
            // The reload below expects this function to come back as 1.
            settings.buttonSettings[2] = new ButtonSettings("Light", (int)ButtonFunction.Switch_2, 1, true);
            Assert.True(settings.Save());

            SettingsData loaded = SettingsData.Load(path);
            Assert.Equal(new object[] { 3, 640, 15, 4, 12.5, true, true, 9008 },
                new object[] { loaded.resolutionIndex, loaded.resolutionX, loaded.framerate, loaded.monitoringSlotsX, loaded.monitoringPositionX, loaded.monitoringIsMaximazed, loaded.multipleCameraWindows, loaded.callListenerPort });
            // Two cameras, because the default list starts empty and only the two added here are
            // saved.
            Assert.Equal(2, loaded.NumberOfCameras);
            CameraSettings camera = loaded.cameras[0];
            Assert.Equal(new object[] { "127.0.0.1:8443", "Door", true, "admin", "pw", true, "Front door", "1280x960", 10.0, 20.5 },
                new object[] { camera._address, camera._name, camera._displayInMenu, camera._userName, camera._password, camera._extCamera, camera._title, camera._cameraResolution, camera._left, camera._top });
            // The array keeps its four entries through the round trip, and slot 2 holds the
            // replaced button.
            Assert.Equal(4, loaded.buttonSettings.Length);
            ButtonSettings button = loaded.buttonSettings[2];
            Assert.Equal(new object[] { "Light", 1, 1, true }, new object[] { button._name, button._function, button._icon, button._hangup });
        }

        [Fact]
        public void MissingFileGivesDefaultsAndUnwritablePathFailsToSave()
        {
            SettingsData settings = SettingsData.Load(Path.Combine(_folder, "none.xml"));
            Assert.Equal(new object[] { 1, 320, 240, 0 }, new object[] { settings.resolutionIndex, settings.resolutionX, settings.resolutionY, settings.NumberOfCameras });
            Assert.Equal(4, settings.buttonSettings.Length);
            Assert.All(settings.buttonSettings, button => Assert.Equal((int)ButtonFunction.None, button._function));
            Assert.Equal(-1, new CameraSettings()._left);

            // A file stands where the folder should be.
            Directory.CreateDirectory(_folder);
            string file = Path.Combine(_folder, "file");
            File.WriteAllText(file, "");
            // Load under an ordinary file fails and falls back to defaults. Save then cannot
            // create a folder where a file of that name stands, and the caught error makes it
            // return false.
            Assert.False(SettingsData.Load(Path.Combine(file, "Settings.xml")).Save());
        }

        [Fact]
        public void LayoutKeepsItsSlotsAndDropsThoseOutsideASmallerGrid()
        {
            string path = Path.Combine(_folder, "layout.xml");
            // The file is missing, so all six slots of the 3x2 grid start empty.
            SurveillanceLayout layout = SurveillanceLayout.Load(path, 3, 2);
            layout.SetSlot(0, 0, 4);
            layout.SetSlot(1, 0, 2);
            layout.SetSlot(2, 1, 1);
            layout.ResetSlot(1, 0);
            // Only the occupied slots are written, (0,0)=4 and (2,1)=1. Slot (1,0) was reset and
            // is left out.
            layout.Save();

            SurveillanceLayout loaded = SurveillanceLayout.Load(path, 3, 2);
            Assert.Equal(new[] { 4, loaded.SLOT_EMPTY, 1 }, new[] { loaded.GetSlot(0, 0), loaded.GetSlot(1, 0), loaded.GetSlot(2, 1) });

            // In a 2x2 grid the saved slot (2,1) is dropped, because x=2 is not below 2 columns.
            SurveillanceLayout smaller = SurveillanceLayout.Load(path, 2, 2);
            Assert.Equal(4, smaller.GetSlot(0, 0));
            Assert.Equal(smaller.SLOT_EMPTY, smaller.GetSlot(1, 1));
        }

        [Fact]
        public void ResolutionValidatorPicksTheFirstCoveringResolution()
        {
            ResolutionValidator validator = new ResolutionValidator();
            // For 300x250 the expected size is 352x288. The larger request of 1000x500 is expected
            // to give 640x480.
            Assert.Equal(new Size(352, 288), validator.GetValidResolution(300, 250));
            Assert.Equal(new Size(640, 480), validator.GetValidResolution(1000, 500));
        }
    }
}
