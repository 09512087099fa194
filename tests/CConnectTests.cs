/*
 * Drives CConnect through IConnect inside a fresh temp folder per test, holding a device folder, a
 * PC folder and the settings file. Environment variables point the iPhone class and
 * ApplicationData into that folder. Helpers write seeded random files on either side, set settings
 * nodes and call DoXML; the asserts then read device files, PC files and settings nodes back.
 * FUNCTION picks the operation, and the PATH and MESSAGE nodes carry its arguments and results.
 * xUnit builds a new instance for each test, so the constructor runs before each test and Dispose
 * after it.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

// The tests set process-wide environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolroNo.Tests
{
    /// <summary>
    /// Each test plays the uploader: it puts the shipped settings file in place, sets its nodes and
    /// calls CConnect through IConnect, on a device folder of its own (see stubs/).
    /// </summary>
    public class CConnectTests : IDisposable
    {
        /// <summary>
        /// Layout prefixes under the device folder. Each ends in '/', so paths such as
        /// iTunes_Control/iTunes can be appended directly: the iPod keeps iTunes_Control at the
        /// root, the iPhone under var/mobile/Media.
        /// </summary>
        private const String IPod = "/";
        private const String IPhone = "/var/mobile/Media/";
        /// <summary>
        /// Twenty characters, long enough for the 16-character FIREWIREGUID the tests expect;
        /// DEVICE_SERIAL carries it to the iPhone class.
        /// </summary>
        private const String Serial = "000A27001A2B3C4D5E6F";

        private readonly String temp;
        private readonly String device;
        private readonly String pc;
        private readonly String settings;

        public CConnectTests()
        {
            // A fresh folder for each test holds everything the test writes, so Dispose's
            // recursive delete clears it all.
            temp = Directory.CreateTempSubdirectory("solrono").FullName;
            device = Path.Combine(temp, "device");
            // pc ends in '/' because PATHDB takes it as a folder prefix, and the asserts look for
            // iTunesDB or iTunesPrefs at pc plus the name.
            pc = Path.Combine(temp, "pc") + "/";
            Directory.CreateDirectory(pc);
            Directory.CreateDirectory(Path.Combine(temp, "config"));
            // On Unix-like systems .NET takes ApplicationData from XDG_CONFIG_HOME, so the
            // settings path below falls inside temp. The device folder isn't created here: until
            // Plug runs, the iPhone constructor finds no folder and no device arrives.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(temp, "config"));
            Environment.SetEnvironmentVariable("DEVICE_ROOT", device);
            Environment.SetEnvironmentVariable("DEVICE_SERIAL", Serial);

            // The path that CConnect reads the settings file from.
            settings = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            settings += "\\BELRINEX\\DRAMEVANMobileUploader\\solrono_prop.xml";
            // Every test starts from the shipped settings file, whatever earlier tests wrote.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "solrono_prop.xml"), settings);
        }

        public void Dispose()
        {
            // Only DEVICE_ROOT is cleared. The next constructor sets DEVICE_SERIAL and
            // XDG_CONFIG_HOME afresh, which also undoes the short serial that one test sets.
            Environment.SetEnvironmentVariable("DEVICE_ROOT", null);
            Directory.Delete(temp, true);
        }

        /// <summary>
        /// Makes the device folder play an iPod or an iPhone.
        /// </summary>
        private void Plug(String layout)
        {
            // Once these folders exist, an iPhone made afterward finds its root and raises Connect
            // on subscription. For the iPhone layout this creates
            // device/var/mobile/Media/iTunes_Control/iTunes.
            Directory.CreateDirectory(device + layout + "iTunes_Control/iTunes");
            Directory.CreateDirectory(device + layout + "iTunes_Control/Music");
        }

        /// <summary>
        /// Writes a file of the given size on the PC, or on the device for a path that starts with
        /// '/' and is not under the test's folder.
        /// </summary>
        private byte[] Put(String path, int size)
        {
            byte[] data = new byte[size];
            // Seeded by size, the bytes repeat for a given size, so tests that compare two files
            // give them different sizes to keep them from matching by accident.
            new Random(size).NextBytes(data);
            // pc paths start with temp; every other path, such as /iTunes_Control/..., is taken as
            // relative to the device folder.
            String local = path.StartsWith(temp) ? path : device + path;
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllBytes(local, data);
            return data;
        }

        private byte[] OnDevice(String path)
        {
            return File.ReadAllBytes(device + path);
        }

        private String Node(String name)
        {
            XmlDocument docXML = new XmlDocument();
            docXML.Load(settings);
            return docXML.SelectSingleNode("/solrono_prop/" + name).InnerText;
        }

        /// <summary>
        /// Sets the nodes given as NAME=value, then calls DoXML.
        /// </summary>
        private int DoXML(params String[] nodes)
        {
            XmlDocument docXML = new XmlDocument();
            docXML.Load(settings);
            foreach (String pair in nodes)
            {
                int equals = pair.IndexOf('=');
                // Each pair must hold an '=' and name an existing child of solrono_prop, or this
                // line throws.
                docXML.SelectSingleNode("/solrono_prop/" + pair.Substring(0, equals)).InnerText = pair.Substring(equals + 1);
            }
            docXML.Save(settings);
            // The file is saved first, as CConnect takes FUNCTION and its arguments from it.
            IConnect connect = new CConnect();
            return connect.DoXML();
        }

        [Theory]
        [InlineData(IPod, 0x11)]
        [InlineData(IPhone, 0x12)]
        public void GetDeviceType_NamesTheLayoutAndBacksUpTheDatabase(String layout, int type)
        {
            Plug(layout);
            byte[] db = Put(layout + "iTunes_Control/iTunes/iTunesDB", 3000);

            IConnect connect = new CConnect();
            // The expected type depends on the layout Plug made. The call also leaves a backup of
            // iTunesDB and writes both serial nodes, which are checked below.
            Assert.Equal(type, connect.GetDeviceType());

            Assert.Equal(db, OnDevice(layout + "iTunes_Control/iTunes/iTunesDB.bak"));
            // FIREWIREGUID holds the first 16 of the serial's 20 characters, SERIALNUMBER all of
            // them.
            Assert.Equal(Serial.Substring(0, 16), Node("FIREWIREGUID"));
            Assert.Equal(Serial, Node("SERIALNUMBER"));
        }

        [Fact]
        public void DeviceIsConnected_GivesOneWhenADeviceIsPluggedIn()
        {
            Plug(IPod);

            IConnect connect = new CConnect();
            Assert.Equal(1, connect.DeviceIsConnected());
        }

        [Fact]
        public void WithNoDevice_EveryCallEndsAndSaysSo()
        {
            // There is no Plug, so there is no device folder; each call still returns, and -1, 0
            // or 3 tells that no device was found.
            IConnect connect = new CConnect();
            Assert.Equal(-1, connect.DeviceIsConnected());
            Assert.Equal(0, new CConnect().GetDeviceType());
            Assert.Equal(0UL, new CConnect().GetFileSize());
            Assert.Equal(0UL, new CConnect().GetFilesDiskSize());
            Assert.Equal(3, DoXML("FUNCTION=1", "PATHDB=" + pc));
        }

        [Fact]
        public void WhenTheDevicesPartStopsEarly_EveryCallEndsAndSaysSo()
        {
            Plug(IPod);
            Put("/iTunes_Control/iTunes/iTunesDB", 3000);
            // FIREWIREGUID takes 16 characters of the serial: a shorter one stops the handler.
            Environment.SetEnvironmentVariable("DEVICE_SERIAL", "short");

            // GetDeviceType gives 0 while DeviceIsConnected gives 1. The iPhone class sets its
            // connected flag before raising Connect, so IsConnected is true even when the handler
            // gets no further.
            Assert.Equal(0, new CConnect().GetDeviceType());
            Assert.Equal(1, new CConnect().DeviceIsConnected());
            Assert.Equal(3, DoXML("FUNCTION=1", "PATHDB=" + pc));
            Assert.False(File.Exists(pc + "iTunesDB"));
        }

        [Fact]
        public void Function1_CopiesTheDatabaseToThePC()
        {
            Plug(IPod);
            byte[] db = Put("/iTunes_Control/iTunes/iTunesDB", 3000);

            // PATHDB names a folder here, and the database lands in it under its device name.
            Assert.Equal(0, DoXML("FUNCTION=1", "PATHDB=" + pc));

            Assert.Equal(db, File.ReadAllBytes(pc + "iTunesDB"));
        }

        [Fact]
        public void Function2_UploadsTheDatabase()
        {
            Plug(IPod);
            byte[] db = Put(pc + "newDB", 3000);

            // MESSAGEBD carries the expected byte count in, 3000 as written, and the result, OK or
            // FALSE, out.
            Assert.Equal(0, DoXML("FUNCTION=2", "PATHDB=" + pc + "newDB", "MESSAGEBD=3000"));

            Assert.Equal("OK", Node("MESSAGEBD"));
            Assert.Equal(db, OnDevice("/iTunes_Control/iTunes/iTunesDB"));
        }

        [Theory]
        [InlineData(IPod)]
        [InlineData(IPhone)]
        public void Function2_WithAWrongCount_RestoresTheBackupAndDeletesTheNewTrack(String layout)
        {
            Plug(layout);
            byte[] old = Put(layout + "iTunes_Control/iTunes/iTunesDB.bak", 2000);
            String track = layout + "iTunes_Control/Music/F00/AAAA.mp3";
            Put(track, 100);
            Put(pc + "newDB", 3000);

            // 2999 against a 3000-byte upload is a mismatch. DoXML still returns 0, and the
            // failure shows only in MESSAGEBD, the restored 2000-byte backup and the deleted
            // track.
            Assert.Equal(0, DoXML("FUNCTION=2", "PATHDB=" + pc + "newDB", "MESSAGEBD=2999", "NEWTRACKPATH=" + track));

            Assert.Equal("FALSE", Node("MESSAGEBD"));
            Assert.Equal(old, OnDevice(layout + "iTunes_Control/iTunes/iTunesDB"));
            Assert.False(File.Exists(device + track));
        }

        [Fact]
        public void Function3_CopiesADeviceFileToThePC()
        {
            Plug(IPod);
            byte[] track = Put("/iTunes_Control/Music/F00/AAAA.mp3", 3000);

            Assert.Equal(0, DoXML("FUNCTION=3", "PATHFROM=/iTunes_Control/Music/F00/AAAA.mp3", "PATHTO=" + pc + "song.mp3"));

            Assert.Equal(track, File.ReadAllBytes(pc + "song.mp3"));
        }

        [Fact]
        public void Function4_UploadsATrack()
        {
            Plug(IPod);
            // The target folder is made first, because the write opens the device file with
            // FileMode.Create, which makes no folders.
            Directory.CreateDirectory(device + "/iTunes_Control/Music/F00");
            byte[] track = Put(pc + "song.mp3", 3000);

            Assert.Equal(0, DoXML("FUNCTION=4", "PATHFROM=" + pc + "song.mp3", "PATHTO=/iTunes_Control/Music/F00/AAAA.mp3", "MESSAGEFILE=3000"));

            Assert.Equal("OK", Node("MESSAGEFILE"));
            Assert.Equal(track, OnDevice("/iTunes_Control/Music/F00/AAAA.mp3"));
        }

        [Fact]
        public void Function4_WithAWrongCount_DeletesTheDeviceCopy()
        {
            Plug(IPod);
            Directory.CreateDirectory(device + "/iTunes_Control/Music/F00");
            Put(pc + "song.mp3", 3000);

            // The count is one byte short of the 3000 sent, so the copy is deleted, yet DoXML
            // returns 0.
            Assert.Equal(0, DoXML("FUNCTION=4", "PATHFROM=" + pc + "song.mp3", "PATHTO=/iTunes_Control/Music/F00/AAAA.mp3", "MESSAGEFILE=2999"));

            Assert.Equal("FALSE", Node("MESSAGEFILE"));
            Assert.False(File.Exists(device + "/iTunes_Control/Music/F00/AAAA.mp3"));
        }

        [Fact]
        public void FilesLargerThanOneBlock_ComeThroughWhole()
        {
            Plug(IPod);
            Directory.CreateDirectory(device + "/iTunes_Control/Music/F00");
            // Two full blocks and a 123-byte tail, so each direction moves a short last block
            // after full ones.
            int size = 2 * CConnect.BLOCK_SIZE + 123;
            byte[] track = Put(pc + "song.mp3", size);

            DoXML("FUNCTION=4", "PATHFROM=" + pc + "song.mp3", "PATHTO=/iTunes_Control/Music/F00/AAAA.mp3", "MESSAGEFILE=" + size);
            Assert.Equal("OK", Node("MESSAGEFILE"));
            Assert.Equal(track, OnDevice("/iTunes_Control/Music/F00/AAAA.mp3"));

            DoXML("FUNCTION=3", "PATHFROM=/iTunes_Control/Music/F00/AAAA.mp3", "PATHTO=" + pc + "back.mp3");
            Assert.Equal(track, File.ReadAllBytes(pc + "back.mp3"));
        }

        [Fact]
        public void Function5_ChoosesTheFirstFreePlaceForANewTrack()
        {
            Plug(IPod);

            // An empty Music folder gives F00/AAAA, and the extension comes from PATHTO, here
            // .mp3.
            Assert.Equal(0, DoXML("FUNCTION=5", "PATHTO=" + pc + "song.mp3"));

            Assert.Equal("/iTunes_Control/Music/F00/AAAA.mp3", Node("NEWTRACKPATH"));
            Assert.Equal(Serial.Substring(0, 16), Node("FIREWIREGUID"));
        }

        [Theory]
        [InlineData(IPod)]
        [InlineData(IPhone)]
        public void Function5_MovesOnFromATakenNameUnderTheLayoutsOwnRoot(String layout)
        {
            Plug(layout);
            Put(layout + "iTunes_Control/Music/F00/AAAA.m4a", 100);

            DoXML("FUNCTION=5", "PATHTO=" + pc + "song.m4a");

            // AAAA.m4a is taken, so the next name, AAAB, is chosen, prefixed with the layout's own
            // root.
            Assert.Equal(layout + "iTunes_Control/Music/F00/AAAB.m4a", Node("NEWTRACKPATH"));
        }

        [Fact]
        public void Function6_CopiesThePrefsToThePC()
        {
            Plug(IPod);
            byte[] prefs = Put("/iTunes_Control/iTunes/iTunesPrefs", 3000);

            // This uses the same PATHDB folder convention as function 1, with iTunesPrefs as the
            // file name.
            Assert.Equal(0, DoXML("FUNCTION=6", "PATHDB=" + pc));

            Assert.Equal(prefs, File.ReadAllBytes(pc + "iTunesPrefs"));
        }

        [Fact]
        public void Function7_UploadsThePrefs()
        {
            Plug(IPod);
            byte[] prefs = Put(pc + "iTunesPrefs", 3000);

            Assert.Equal(0, DoXML("FUNCTION=7", "PATHDB=" + pc));

            Assert.Equal(prefs, OnDevice("/iTunes_Control/iTunes/iTunesPrefs"));

            // With no file to upload the function fails, and the process goes on.
            File.Delete(pc + "iTunesPrefs");
            Assert.Equal(3, DoXML("FUNCTION=7", "PATHDB=" + pc));
        }

        [Fact]
        public void Function8_MeasuresAllTheDevicesFiles()
        {
            Plug(IPod);
            Put("/iTunes_Control/iTunes/iTunesDB", 3000);
            Put("/iTunes_Control/Music/F00/AAAA.mp3", 5000);

            IConnect connect = new CConnect();
            // Plug adds only folders, so the two files give 3000 + 5000 = 8000; function 8 writes
            // the same sum into DISKSIZE as text.
            Assert.Equal(8000UL, connect.GetFilesDiskSize());

            Assert.Equal(0, DoXML("FUNCTION=8"));
            Assert.Equal("8000", Node("DISKSIZE"));
        }

        [Fact]
        public void Function9_MeasuresOneDeviceFile()
        {
            Plug(IPod);
            Put("/iTunes_Control/Music/F00/AAAA.mp3", 5000);

            Assert.Equal(0, DoXML("FUNCTION=9", "PATHTO=/iTunes_Control/Music/F00/AAAA.mp3"));
            Assert.Equal("5000", Node("FILESIZE"));

            IConnect connect = new CConnect();
            Assert.Equal(5000UL, connect.GetFileSize());

            // Cutting the whole PATHTO element, in the form Save wrote it, leaves GetFileSize with
            // no path, and it gives 0.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("<PATHTO>/iTunes_Control/Music/F00/AAAA.mp3</PATHTO>", ""));
            Assert.Equal(0UL, new CConnect().GetFileSize());
        }

        [Fact]
        public void FreeMemoryDevice_LetsGoOfTheDeviceAndReloadsTheDriver()
        {
            Plug(IPod);
            CConnect connect = new CConnect();
            ((IConnect)connect).GetDeviceType();
            // Kept before the call, since FreeMemoryDevice sets m_phone to null.
            iPhone phone = connect.m_phone;
            IntPtr library = MobileDevice.LibraryHandle;

            ((IConnect)connect).FreeMemoryDevice();

            Assert.Null(connect.m_phone);
            // AMDeviceRelease zeroes the handle passed to it. Each new library handle is the next
            // value of an increasing counter, so the reloaded library's handle differs from the
            // old one.
            Assert.Equal(IntPtr.Zero, phone.iPhoneHandle);
            Assert.NotEqual(IntPtr.Zero, MobileDevice.LibraryHandle);
            Assert.NotEqual(library, MobileDevice.LibraryHandle);
        }

        [Fact]
        public void DoXML_GivesOneWithNoSettingsFileAndTwoWithANodeMissing()
        {
            File.Move(settings, settings + ".away");
            IConnect connect = new CConnect();
            Assert.Equal(1, connect.DoXML());

            // The file is written back without the empty NEWTRACKPATH element, in the form Save
            // gave it. The same instance now gives 2, so it reads the file anew on each call.
            File.WriteAllText(settings, File.ReadAllText(settings + ".away").Replace("<NEWTRACKPATH />", ""));
            Assert.Equal(2, connect.DoXML());
        }
    }
}
