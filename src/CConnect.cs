/*
 * Runs one file operation against a connected device, chosen by a function code, and reports the
 * results through an XML settings file under the user's ApplicationData folder. A caller such as
 * DoXML, GetDeviceType or GetFileSize calls Program, which resets m_flag, stores the paths and the
 * code in fields and subscribes Connecting to the device object's Connect event. The caller then
 * polls m_flag until the handler finishes, or until about five seconds pass with no device seen,
 * and unsubscribes. Connecting writes the serial and disk size to the XML, picks one of two folder
 * layouts on the device, and dispatches to the copy, backup, naming or size helpers, all of which
 * share m_phone. Results go back as XML node text (OK, FALSE, sizes, a new track path) and as the
 * public fields m_deviceType, m_diskSize and m_filesize.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Threading;
using System.Xml;

namespace SolroNo
{
    /// <summary>
    /// Holds the state of one run at a time. The fields set by Program are read by Connecting, and
    /// the result fields are read by the polling method after its wait. A second Program call
    /// replaces m_phone and resets m_flag, so a poller still waiting on the first run would then
    /// read the second run's state.
    /// </summary>
    public class CConnect : IConnect
    {
        #region constants
        /// <summary>
        /// Block size for the database copies and the backup: 32768 bytes, or 32 KiB. For example,
        /// a 70000-byte file is read as 32768, 32768 and 4464 bytes.
        /// </summary>
        public const int BLOCK_DB = 32768;

        /// <summary>
        /// Block size for copying a file from the PC to the device: 524288 bytes, or 512 KiB. The
        /// other copies use blocks of 32 KiB, 5 KiB or 1 KiB.
        /// </summary>
        public const int BLOCK_SIZE = 524288;

        // Device category
        private const int DCAT_IDEVICE = 0x11;
        /// <summary>
        /// Together with DCAT_IDEVICE above, these are the values stored in m_deviceType.
        /// Connecting stores 0x11 when the layout rooted at /iTunes_Control is found and 0x12 for
        /// the one under /var/mobile/Media. GetTrackPath uses them to pick the music folder.
        /// </summary>
        private const int DCAT_IPHONE = 0x12;
        private const int DCAT_IPOD_TOUCH = 0x13;

        /// <summary>
        /// Function codes 0 to 9 match the single digit that DoXML reads from the FUNCTION node,
        /// and the switch statements in Connecting dispatch on them. Code 8 is handled before those
        /// switches. Any other value matches no case, so the handler only records the serial and
        /// the device type.
        /// </summary>
        private const int NO_FUNCTION = 0;
        private const int COPY_DB_FROM_DEVICE_TO_PC = 1;
        private const int COPY_DB_FROM_PC_TO_DEVICE = 2;
        private const int COPY_FILE_FROM_DEVICE_TO_PC = 3;
        private const int COPY_FILE_FROM_PC_TO_DEVICE = 4;
        private const int GENERATE_FILE_NAME = 5;
        private const int COPY_PREFS_FROM_DEVICE_TO_PC = 6;
        private const int COPY_PREFS_FROM_PC_TO_DEVICE = 7;
        private const int GET_FILES_SIZE_DEVICE = 8;
        private const int GET_FILE_SIZE_DEVICE = 9;
        #endregion

        #region fields
        /// <summary>
        /// A new device object is created by each Program call. Connecting, every helper and the
        /// unsubscribe in the polling methods act on whichever object the field holds at that
        /// moment. FreeMemoryDevice sets it to null.
        /// </summary>
        public iPhone m_phone;
        public int m_flag;

        /// <summary>
        /// Sum of the file sizes over the whole device tree, set only when function 8 runs.
        /// Connecting writes it to DISKSIZE on every run, so other functions write whatever an
        /// earlier function-8 run on this instance left, or 0.
        /// </summary>
        public UInt64 m_diskSize;
        /// <summary>
        /// Size of the device file named by PATHTO. Function 9 sets it, and GetFileSize returns it.
        /// </summary>
        public UInt64 m_filesize;

        public int m_deviceType; // 0 - unknown device, DCAT_IDEVICE, DCAT_IPHONE
        /// <summary>
        /// Work list of folder paths that GetDiskSize() has yet to list. Each entry ends with '/'.
        /// </summary>
        private Stack<String> m_folders;

        /// <summary>
        /// Comes from the PATHDB node. The device-to-PC copies and the prefs copies treat it as a
        /// folder prefix and append a file name to it, but the PC-to-device database copy opens it
        /// as the full file path.
        /// </summary>
        public String m_pathiTunesDB;
        /// <summary>
        /// PATHFROM and PATHTO hold the source and target of a single file copy. For function 5,
        /// m_pathTo only supplies the extension and is then replaced by the generated device path.
        /// Function 9 reads its path from the XML rather than from here.
        /// </summary>
        public String m_pathFrom;
        public String m_pathTo;

        public int m_currentFunction;
        #endregion

        #region methods
        // initialization
        public void Program(String tm_pathiTunesDB,
                            String tm_pathFrom,
                            String tm_pathTo,
                            int tm_currentFunction,
                            Boolean NewMem)
        {
            // Cleared before the handler is subscribed, so a flag of 2 or 3 left by an earlier run
            // cannot end the new wait at once.
            m_flag = 0;

            // The paths and the code are kept in fields because Connecting receives only the event
            // arguments.
            m_pathiTunesDB = tm_pathiTunesDB;
            m_pathFrom = tm_pathFrom;
            m_pathTo = tm_pathTo;
            m_currentFunction = tm_currentFunction;

            // Make a iPhone
            m_phone = new iPhone();

	        // Регистрируем обработчик для подключения нового устройства
            m_phone.Connect += new ConnectEventHandler(Connecting);
	
        }

        //--------------------------------------------------
        //
        // Расчет размера файлов в указанной папке
        //
        //--------------------------------------------------

        public UInt64 GetDiskSize(String path)
        {
            // Example: if path is '/A/' and it holds two files of 100 and 20 bytes plus a folder
            // 'B', the method returns 120 and pushes '/A/B/'.
            UInt64 size = 0;

            // Lists a single folder. Its files are summed, and its subfolders are pushed onto
            // m_folders, with a trailing '/', for the caller to visit.
            m_phone.SetCurrentDirectory(path);

            String[] sDirectories;
            String[] sDirFiles;

            // File and folder names come back relative to path and are joined to it by plain
            // concatenation. The path is therefore expected to end with '/', as '/' and every
            // pushed path do.
            sDirFiles = m_phone.GetFiles(path);
            sDirectories = m_phone.GetDirectories(path);

            for (int j = 0; j < sDirFiles.Length; j++)
            {
                // For example, path '/A/' and file 'x' give '/A/x'. Each file's size is added to
                // this folder's total only, never to its subfolders'.
                size += m_phone.FileSize((path + sDirFiles[j]), m_phone);
            }

            for (int j = 0; j < sDirectories.Length; j++)
            {
                // Subfolders are not recursed into here. The loop in GetDiskSize() visits them
                // later, so a deep tree adds no call frames.
                m_folders.Push(path + sDirectories[j] + '/');
            }

            return size;
        }

        // Free the system resources that were allocated by the current AMDevice
        // instance.

        //--------------------------------------------------
        //
        // Освобождает ресурсы подключенного устройства
        //
        //--------------------------------------------------

        public void FreeMemoryDevice()
        { 
            // Close connection about later device  and free object
            if (m_phone != null) 
            { 
                // The same handle is passed by ref to the stop, disconnect and release calls, in
                // that order, and m_phone is then cleared. Program must run again before any
                // method that uses m_phone.
                MobileDevice.AMDeviceStopSession(ref m_phone.iPhoneHandle);
                MobileDevice.AMDeviceDisconnect(ref m_phone.iPhoneHandle);
                MobileDevice.AMDeviceRelease(ref m_phone.iPhoneHandle);
                
                m_phone = null; 
            } 


            // free and load iTunesMobileDevice.dll

            String pathiTunesMobileDevice;

            // The DLL path is searched for in this order: the Common Program Files folder, then
            // Program Files\Common Files, and if neither holds the file, the bare file name.
            // Windows resolves a bare name through its DLL search order.
            if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + "\\Apple\\Mobile Device Support\\bin\\iTunesMobileDevice.dll"))
            {
                if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Common Files\\Apple\\Mobile Device Support\\bin\\iTunesMobileDevice.dll"))
                {
                    pathiTunesMobileDevice = "iTunesMobileDevice.dll";
                }
                else
                {
                    pathiTunesMobileDevice = (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Common Files\\Apple\\Mobile Device Support\\bin\\iTunesMobileDevice.dll");
                }
            }
            else
            {
                pathiTunesMobileDevice = (Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + "\\Apple\\Mobile Device Support\\bin\\iTunesMobileDevice.dll");
            }

            // Any handle already held is freed and zeroed before the new load, so the field never
            // keeps a freed handle across the reload.
            if (MobileDevice.LibraryHandle != IntPtr.Zero)
            {
                MobileDevice.FreeLibrary(MobileDevice.LibraryHandle);
                MobileDevice.LibraryHandle = IntPtr.Zero;
            } 

            MobileDevice.LibraryHandle = MobileDevice.LoadLibrary(pathiTunesMobileDevice); 
        }

        //--------------------------------------------------
        //
        // Расчет размера файлов в указанной и вложенной
        // папке
        //
        //--------------------------------------------------

        public UInt64 GetDiskSize()
        {
            // A fresh stack for each call, so folders left over from an interrupted earlier walk
            // are not visited again.
            m_folders = new Stack<String>();

            if (m_folders.Count != 0)
            {
                m_folders.Clear();
            }

            UInt64 size = 0;
            String path;


            // Walks the device tree from '/' depth first: each pop lists one folder, adds up its
            // files and pushes its subfolders. Example: '/' holds a 10-byte file and folder 'A',
            // and 'A' holds a 5-byte file. The first call returns 10 and pushes '/A/', the pop
            // adds 5, and the total is 15.
            size = GetDiskSize("/");
	
	        while(m_folders.Count != 0)
	        {
                // The folder pushed last is listed first, so the newest subfolders are descended
                // before their older siblings.
                path = m_folders.Pop();

		        size += GetDiskSize(path);
	        }

            return size;
        }

        /// <summary>
        /// Called through m_phone.Connect. It reads m_currentFunction, m_pathiTunesDB, m_pathFrom
        /// and m_pathTo, which Program set, and its effects reach callers only through m_flag, the
        /// result fields and the settings XML. The two layout blocks below are checked in turn, not
        /// as alternatives. If both folder sets existed, the second block would run the function
        /// again and leave DCAT_IPHONE.
        /// </summary>
        public void Connecting(object sender, ConnectEventArgs args)
        {
            // m_flag tracks progress for the polling callers. Program sets it to 0, it becomes 1
            // once a device is seen, 2 when the work is done, and 3 when the handler ends without
            // finishing it.
            m_flag = 1;
            try
            {

            // An exception from this root listing goes to the outer catch and ends the run with
            // m_flag 3, before anything is written.
            m_phone.GetFiles("/");

            // Function 8 sets m_flag to 2 as soon as the size is known, before the XML is written.
            // From then on the finally block leaves 2 even if a later step returns early. A poller
            // may therefore stop waiting while the XML update is still running.
            if (m_currentFunction == GET_FILES_SIZE_DEVICE)
            {
                m_diskSize = GetDiskSize();
                m_flag = 2;
            }

            // The same settings file that DoXML reads carries both the inputs and the results of a
            // run.
            String path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            path += "\\BELRINEX\\DRAMEVANMobileUploader\\solrono_prop.xml";

            XmlDocument docXML = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities that the file refers
            // to.
            docXML.XmlResolver = null;

            try
            {
                // A missing or malformed settings file ends the run here. By then only the root
                // listing, and for function 8 the size walk, have run.
                docXML.Load(path);
            }
            catch (System.Exception e)
            {
                return;
            }

	        string nGUID="/solrono_prop/FIREWIREGUID";	
	        string nDISKSIZE="/solrono_prop/DISKSIZE";
	
	        string GUID = "";
	        // Example: an m_diskSize of 1048576 becomes the text '1048576'.
	        string DISKSIZE=""+m_diskSize;

            // Both kinds of failure end the run here with nothing saved. A serial shorter than 16
            // characters throws from the indexing, and SelectSingleNode returns null for a missing
            // node, so InnerText throws.
            try
            {
	            // FIREWIREGUID holds the first 16 characters of the serial and SERIALNUMBER holds
	            // all of it. DISKSIZE gets m_diskSize, the total that FUNCTION 8 measures, as decimal text.
	            for(int i=0; i<16; i++)
		            GUID += m_phone.Device.serial[i];

		        XmlNode node;

		        node = docXML.SelectSingleNode(nGUID);
		        node.InnerText = GUID;

                node = docXML.SelectSingleNode("/solrono_prop/SERIALNUMBER");
                node.InnerText = m_phone.Device.serial;

		        node = docXML.SelectSingleNode(nDISKSIZE);
                node.InnerText = DISKSIZE;

                // Saved before the function runs, so the serial and the size reach the file even
                // if the function later fails.
                docXML.Save(path);

            }
            catch(System.Exception e)
            {
                return;
            }

	        // First layout: both the iTunes and Music folders directly under /iTunes_Control must
	        // exist.
	        if (m_phone.Exists("/iTunes_Control/iTunes")==true && m_phone.Exists("/iTunes_Control/Music")==true)
	        {
		        // Set before the switch because GetTrackPath reads m_deviceType to choose the
		        // music folder.
		        m_deviceType = DCAT_IDEVICE;

		        switch (m_currentFunction)
		        {
			        // Делаем    bak файл  iTunesDB        
			        case NO_FUNCTION:
			        {
				        int res1 = 0;
                        int res2 = 0;

				        // The database is copied to iTunesDB.bak only when it exists. That .bak
				        // file is what RestoreFromBak1 puts back after a failed upload.
				        // GetDeviceType and DeviceIsConnected run this case too, so each of them
				        // refreshes the backup.
				        if (m_phone.Exists("/iTunes_Control/iTunes/iTunesDB")==true)
				        {			
					        CreateBakInDevice1(res1, res2);

					        if((res1 != 0) || (res2 != 0))
					        {
						        m_deviceType = 0;
					        }
				        }

				        break;
			        }

			        case COPY_DB_FROM_DEVICE_TO_PC:
			        {
				        // With no database on the device, nothing is copied and the run still ends
				        // with m_flag 2. An open failure inside the copy is rethrown and ends the
				        // run with 3.
				        if (m_phone.Exists("/iTunes_Control/iTunes/iTunesDB") == true)
				        {
					        CopyDBFromDeviceToPC1(m_pathiTunesDB);
				        }

				        break;
			        }
	
			        case COPY_DB_FROM_PC_TO_DEVICE:
			        {
				        int res1=0;
			        
				        // Each attempt returns the number of bytes read from the PC file. Success
				        // means that number, as decimal text, equals MESSAGEBD, which the caller
				        // sets to the expected size before the run. Example: a 70000-byte file
				        // read as 32768, 32768 and 4464 bytes gives 70000, which matches a
				        // MESSAGEBD of '70000'. There are up to four attempts, 100 ms apart.
				        UInt64 res = CopyDBFromPCToDevice1(m_pathiTunesDB, res1);

				        // The XML is reloaded here, after the first write, and this reloaded copy
				        // is the one saved at the end of the case.
				        docXML = new XmlDocument();
                        docXML.XmlResolver = null;

                        try
                        {
                            docXML.Load(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

				        String ok="";
				        String path_del = "";

                        try
                        {
                            XmlNode node;
                            node = docXML.SelectSingleNode("/solrono_prop/MESSAGEBD");
                            ok = node.InnerText;

                            // NEWTRACKPATH holds the device path produced by an earlier function
                            // 5. If the upload fails, that path is deleted from the device, so a
                            // track copied there is not left behind.
                            node = docXML.SelectSingleNode("/solrono_prop/NEWTRACKPATH");
                            path_del = node.InnerText;
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

                        System.Threading.Thread.Sleep(100);

				        String ress =""+res;
				        // The comparison is on text, so a MESSAGEBD of '070000', or one with
				        // spaces, does not match a size of 70000.
				        if(ress.CompareTo(ok) == 0)
				        {
					        ok = "OK";
				        }
				        else
				        {
					        res = CopyDBFromPCToDevice1(m_pathiTunesDB, res1);

                            System.Threading.Thread.Sleep(100);

					        ress = ""+res;
					        if(ress.CompareTo(ok) == 0)
					        {
						            ok = "OK";
					        }
					        else
					        {
						        res = CopyDBFromPCToDevice1(m_pathiTunesDB, res1);

                                System.Threading.Thread.Sleep(100);

						        ress = ""+res;
						        if(ress.CompareTo(ok) == 0)
						        {
							        ok = "OK";
						        }
						        else
						        {
							        res = CopyDBFromPCToDevice1(m_pathiTunesDB, res1);

							        if(res1 != 0)
							        {
								        // After the last failed attempt, the backup is renamed
								        // over the database if the two differ in size. Equal sizes
								        // leave the database as it was written.
								        ok = "FALSE";

								        UInt64 dbSize = m_phone.FileSize("/iTunes_Control/iTunes/iTunesDB", m_phone);
								        UInt64 bakSize = m_phone.FileSize("/iTunes_Control/iTunes/iTunesDB.bak", m_phone);
					

								        if(dbSize != bakSize)
								        {
								            RestoreFromBak1();
								        }

								        // An empty NEWTRACKPATH means there is no track file to
								        // remove.
								        if(path_del.CompareTo("") != 0)
								        {
									        m_phone.DeleteFile(path_del);
								        }
							        }
							        else
							        {
                                        System.Threading.Thread.Sleep(100);

								        ress = "" + res;
								        if(ress.CompareTo(ok) == 0)
								        {
									        ok = "OK";
								        }
								        else
								        {
									        // Same rollback as above, reached when the fourth
									        // attempt's size also misses.
									        ok = "FALSE";

									        UInt64 dbSize = m_phone.FileSize("/iTunes_Control/iTunes/iTunesDB", m_phone);
									        UInt64 bakSize = m_phone.FileSize("/iTunes_Control/iTunes/iTunesDB.bak", m_phone);
						

									        if(dbSize != bakSize)
									        {
										        RestoreFromBak1();
									        }

									        if(path_del.CompareTo("") != 0)
									        {
										        m_phone.DeleteFile(path_del);
									        }
								        }
							        }
						        }
					        }
				        }

				        try
                        {
                            XmlNode node;

                            // MESSAGEBD is overwritten with the outcome, OK or FALSE. The expected
                            // size must therefore be written again before the next upload.
                            node = docXML.SelectSingleNode("/solrono_prop/MESSAGEBD");
                            node.InnerText = ok;

                            docXML.Save(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

				        break;
			        }
	
			        case COPY_FILE_FROM_DEVICE_TO_PC:
			        {			
				        // If the device file cannot be opened, the copy returns silently and
				        // creates no PC file. The run still reaches m_flag 2, so the flag alone
				        // does not show whether a file was copied.
				        CopyFileFromDeviceToPC(m_pathFrom, m_pathTo);

				        break;
			        }
	
			        case COPY_FILE_FROM_PC_TO_DEVICE:
			        {
                        // The size is checked once, as for the database: the returned byte count
                        // is compared with MESSAGEFILE, and on a mismatch the device file is
                        // deleted. Example: a 1000000-byte file is read as 524288 and then 475712
                        // bytes, giving '1000000'. An open failure returns 0, which matches only a
                        // MESSAGEFILE of '0'.
                        UInt64 res = CopyFileFromPCToDevice(m_pathFrom, m_pathTo);

				        docXML = new XmlDocument();
                        docXML.XmlResolver = null;

                        try
                        {
                            docXML.Load(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

				        string res_err = "";

				        try
                        {
                            XmlNode node;
                            node = docXML.SelectSingleNode("/solrono_prop/MESSAGEFILE");
                            res_err = node.InnerText;

                            String ress = "" + res;
			                if(ress.CompareTo(res_err) == 0)
			                {
				                res_err = "OK";
			                }
			                else
			                {
				                // The target is deleted on any mismatch, including when the open
				                // failed and nothing was written.
				                m_phone.DeleteFile(m_pathTo);

				                res_err = "FALSE";
			                }

			                node = docXML.SelectSingleNode("/solrono_prop/MESSAGEFILE");
                            node.InnerText = res_err;

                            docXML.Save(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }
				        break;
			        }
			
			        case GENERATE_FILE_NAME:
			        {
				        docXML = new XmlDocument();
                        docXML.XmlResolver = null;

                        try
                        {
                            docXML.Load(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

		                string nNEWTRACKPATH="/solrono_prop/NEWTRACKPATH";
		                // Here PATHTO only supplies the extension. The generated path goes to
		                // NEWTRACKPATH, or an empty string when no name could be found.
		                string NEWTRACKPATH=GetTrackPath(m_pathTo);
		
                        nGUID="/solrono_prop/FIREWIREGUID";	

                        GUID = "";

				        try
                        {
                            XmlNode node;
                            node = docXML.SelectSingleNode(nNEWTRACKPATH);
                            node.InnerText = NEWTRACKPATH;

                            // The serial prefix is written again, as at the start of the run. A
                            // serial shorter than 16 characters aborts before Save, so
                            // NEWTRACKPATH is not stored either.
                            for (int i = 0; i < 16; i++)
                                GUID += m_phone.Device.serial[i];
                            
                            node = docXML.SelectSingleNode(nGUID);
                            node.InnerText = GUID;

                            docXML.Save(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

		                // Kept in m_pathTo for this instance until the next Program call
		                // overwrites it. Other runs read the path from NEWTRACKPATH.
		                m_pathTo = NEWTRACKPATH;
			
				        break;
			        }
			        case COPY_PREFS_FROM_DEVICE_TO_PC:
			        {
				        // The prefs copies treat the PATHDB text as a folder prefix and skip
				        // silently when the device file cannot be opened.
				        CopyPrefsFromDeviceToPC1(m_pathiTunesDB);	

				        break;
			        }
	
			        case COPY_PREFS_FROM_PC_TO_DEVICE:
			        {
				        // The PC file is PATHDB plus 'iTunesPrefs'. If that file is missing,
				        // StreamReader throws and the run ends with m_flag 3.
				        CopyPrefsFromPCToDevice1(m_pathiTunesDB);	

				        break;
			        }
			        case GET_FILE_SIZE_DEVICE:
			        {	
				        docXML = new XmlDocument();
                        docXML.XmlResolver = null;

                        try
                        {
                            docXML.Load(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

		                // The device path comes from PATHTO in the XML, not from m_pathTo.
		                // GetFileSize passes empty paths to Program, so this read is where its
		                // device path comes from.
		                String nPATHTO="/solrono_prop/PATHTO";
		                String PATHTO="";
		
		                String nSIZE="/solrono_prop/FILESIZE";
		                String SIZE="";
		

				        try
                        {
                            XmlNode node;
                            node = docXML.SelectSingleNode(nPATHTO);
                            PATHTO = node.InnerText;
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

				        // Example: a 4096-byte file sets m_filesize to 4096 and FILESIZE to
				        // '4096'.
				        m_filesize = m_phone.FileSize(PATHTO, m_phone);
		                SIZE = ""+m_filesize;

				        try
                        {
                            XmlNode node;
                            node = docXML.SelectSingleNode(nSIZE);
                            node.InnerText = SIZE;

                            docXML.Save(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }
				        break;
			        }
                }
	        }






            // Second layout, under /var/mobile/Media. The cases mirror the first block, with these
            // paths and the helpers whose names end in 2.
            if (m_phone.Exists("/var/mobile/Media/iTunes_Control/iTunes") == true && m_phone.Exists("/var/mobile/Media/iTunes_Control/Music") == true)
	        {
		        m_deviceType = DCAT_IPHONE;

		        switch(m_currentFunction)
		        {
			        // Делаем    bak файл  iTunesDB        
			        case NO_FUNCTION:
			        {
				        int res1 = 0;
                        int res2 = 0;

				        // Backup of the database in this layout, and the source that
				        // RestoreFromBak2 uses.
				        if(m_phone.Exists("/var/mobile/Media/iTunes_Control/iTunes/iTunesDB")==true)
				        {		
					        CreateBakInDevice2(res1, res2);

					        if((res1 != 0) || (res2 != 0))
					        {
						        m_deviceType = 0;
					        }
				        }

				        break;
			        }

			        case COPY_DB_FROM_DEVICE_TO_PC:
			        {
				        if(m_phone.Exists("/var/mobile/Media/iTunes_Control/iTunes/iTunesDB")==true)
				        {
					        CopyDBFromDeviceToPC2(m_pathiTunesDB);
				        }

				        break;
			        }
	
			        case COPY_DB_FROM_PC_TO_DEVICE:
			        {
				        int res1=0;
			        
				        // Same upload check as in the first layout, with up to four attempts. Here
				        // the branch on res1 follows the third attempt, not the fourth.
				        UInt64 res = CopyDBFromPCToDevice2(m_pathiTunesDB, res1);

                        docXML = new XmlDocument();
                        docXML.XmlResolver = null;

                        try
                        {
                            docXML.Load(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }
                        
                        String ok="";
				        String path_del = "";

                        try
                        {
                            XmlNode node;
                            node = docXML.SelectSingleNode("/solrono_prop/MESSAGEBD");
                            ok = node.InnerText;

                            node = docXML.SelectSingleNode("/solrono_prop/NEWTRACKPATH");
                            path_del = node.InnerText;
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

                        System.Threading.Thread.Sleep(100);

				        String ress =""+res;
				        if(ress.CompareTo(ok) == 0)
				        {
					        ok = "OK";
				        }
				        else
				        {
					        res = CopyDBFromPCToDevice2(m_pathiTunesDB, res1);

                            System.Threading.Thread.Sleep(100);

					        ress =""+res;
					        if(ress.CompareTo(ok) == 0)
					        {
						        ok = "OK";
					        }
					        else
					        {
						        res = CopyDBFromPCToDevice2(m_pathiTunesDB, res1);

						        if(res1 != 0)
						        {
							        ok = "FALSE";

							        // Rollback rule: the backup is renamed back only when the
							        // database and backup sizes differ.
							        UInt64 dbSize = m_phone.FileSize("/var/mobile/Media/iTunes_Control/iTunes/iTunesDB", m_phone);
							        UInt64 bakSize = m_phone.FileSize("/var/mobile/Media/iTunes_Control/iTunes/iTunesDB.bak", m_phone);
					

							        if(dbSize != bakSize)
							        {
									        RestoreFromBak2();
							        }

							        if(path_del.CompareTo("") != 0)
							        {
								        m_phone.DeleteFile(path_del);
							        }
						        }
						        else
						        {
                                    System.Threading.Thread.Sleep(100);

							        ress =""+res;
							        if(ress.CompareTo(ok) == 0)
							        {
								        ok = "OK";
							        }
							        else
							        {
						                res = CopyDBFromPCToDevice2(m_pathiTunesDB, res1);

                                        System.Threading.Thread.Sleep(100);

						                ress =""+res;
						                if(ress.CompareTo(ok) == 0)
						                {
							                ok = "OK";
						                }
						                else
						                {
								                ok = "FALSE";

								                UInt64 dbSize = m_phone.FileSize("/var/mobile/Media/iTunes_Control/iTunes/iTunesDB", m_phone);
								                UInt64 bakSize = m_phone.FileSize("/var/mobile/Media/iTunes_Control/iTunes/iTunesDB.bak", m_phone);
						

								                if(dbSize != bakSize)
								                {
									                RestoreFromBak2();
								                }

								                if(path_del.CompareTo("") != 0)
								                {
									                m_phone.DeleteFile(path_del);
								                }
						                }
							        }
						        }
					        }
				        }

                        try
                        {
                            XmlNode node;

                            node = docXML.SelectSingleNode("/solrono_prop/MESSAGEBD");
                            node.InnerText = ok;

                            docXML.Save(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

				        break;
			        }
	
			        case COPY_FILE_FROM_DEVICE_TO_PC:
			        {
				        // Same file copy as in the first layout. The device path in m_pathFrom is
				        // used exactly as given.
				        CopyFileFromDeviceToPC(m_pathFrom, m_pathTo);

				        break;
			        }
	
			        case COPY_FILE_FROM_PC_TO_DEVICE:
			        {
				        UInt64 res = CopyFileFromPCToDevice(m_pathFrom, m_pathTo);

                        docXML = new XmlDocument();
                        docXML.XmlResolver = null;

                        try
                        {
                            docXML.Load(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

				        string res_err = "";

				        try
                        {
                            XmlNode node;
                            node = docXML.SelectSingleNode("/solrono_prop/MESSAGEFILE");
                            res_err = node.InnerText;

                            String ress = "" + res;
			                if(ress.CompareTo(res_err) == 0)
			                {
				                res_err = "OK";
			                }
			                else
			                {
				                m_phone.DeleteFile(m_pathTo);

				                res_err = "FALSE";
			                }

			                node = docXML.SelectSingleNode("/solrono_prop/MESSAGEFILE");
                            node.InnerText = res_err;

                            docXML.Save(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }
				        break;
			        }
			
			        case GENERATE_FILE_NAME:
			        {
				        docXML = new XmlDocument();
                        docXML.XmlResolver = null;

                        try
                        {
                            docXML.Load(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

		                string nNEWTRACKPATH="/solrono_prop/NEWTRACKPATH";
		                // GetTrackPath now sees DCAT_IPHONE and builds the path under
		                // /var/mobile/Media/iTunes_Control/Music.
		                string NEWTRACKPATH=GetTrackPath(m_pathTo);
		
		                nGUID="/solrono_prop/FIREWIREGUID";	
		
		                GUID = "";

				        try
                        {
                            XmlNode node;
                            node = docXML.SelectSingleNode(nNEWTRACKPATH);
                            node.InnerText = NEWTRACKPATH;

                            for (int i = 0; i < 16; i++)
                                GUID += m_phone.Device.serial[i];
                            
                            node = docXML.SelectSingleNode(nGUID);
                            node.InnerText = GUID;

                            docXML.Save(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

		                m_pathTo = NEWTRACKPATH;
			
				        break;
			        }
			        case COPY_PREFS_FROM_DEVICE_TO_PC:
			        {
				        CopyPrefsFromDeviceToPC2(m_pathiTunesDB);

				        break;
			        }
	
			        case COPY_PREFS_FROM_PC_TO_DEVICE:
			        {
				        CopyPrefsFromPCToDevice2(m_pathiTunesDB);	

				        break;
			        }
			        case GET_FILE_SIZE_DEVICE:
			        {
				        docXML = new XmlDocument();
                        docXML.XmlResolver = null;

                        try
                        {
                            docXML.Load(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

		                string nPATHTO="/solrono_prop/PATHTO";
		                string PATHTO="";
		
		                string nSIZE="/solrono_prop/FILESIZE";
		                string SIZE="";
		

				        try
                        {
                            XmlNode node;
                            node = docXML.SelectSingleNode(nPATHTO);
                            PATHTO = node.InnerText;
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }

				        m_filesize = m_phone.FileSize(PATHTO, m_phone);
		                SIZE = ""+m_filesize;

				        try
                        {
                            XmlNode node;
                            node = docXML.SelectSingleNode(nSIZE);
                            node.InnerText = SIZE;

                            docXML.Save(path);
                        }
                        catch (System.Exception e)
                        {
                            return;
                        }
				        break;
			        }
		        }
	        }
	        // Reached only when no return or exception cut the run short. Every poller treats this
	        // value as success.
	        m_flag = 2;
            }
            catch (System.Exception e)
            {
                // An exception ends the handler as an early return does, and not the process.
            }
            finally
            {
                // Every early return above ends here with m_flag 3, so that callers stop waiting.
                if (m_flag != 2)
                    m_flag = 3;
            }
        }

        /// <summary>
        /// Copies the device database to iTunesDB.bak beside it in 32 KiB blocks. Both files are
        /// opened before copying. An open failure throws to Connecting, which ends the run with
        /// m_flag 3.
        /// </summary>
        public void CreateBakInDevice1(int res1, int res2)
        {
            iPhoneFile reader;

            reader = iPhoneFile.Open(m_phone, "/iTunes_Control/iTunes/iTunesDB", FileAccess.Read, res1);

            iPhoneFile writer;
            writer = iPhoneFile.Open(m_phone, "/iTunes_Control/iTunes/iTunesDB.bak", FileAccess.Write, res2);


            // The StreamWriter and StreamReader wrappers are used only for their BaseStream, so
            // bytes pass unchanged with no text encoding. Disposing the wrappers also closes the
            // device files.
            using (StreamWriter streamWriter = new StreamWriter(writer))
            {
                using (StreamReader streamReader = new StreamReader(reader))
                {
                    int bytesRead;
                    byte[] data = new byte[BLOCK_DB];

                    // A first read that is shorter than a block but above zero is the whole file.
                    // Otherwise full blocks are written for as long as each read fills the buffer,
                    // and the first short nonzero read is written last. Any short read counts as
                    // the end. Examples: 70000 bytes go as 32768, 32768 and 4464; 65536 bytes end
                    // on a read of 0; an empty file writes nothing.
                    bytesRead = streamReader.BaseStream.Read(data, 0, BLOCK_DB);
                    if (bytesRead < BLOCK_DB && bytesRead > 0)
                    {
                        streamWriter.BaseStream.Write(data, 0, bytesRead);
                    }
                    else
                    {
                        while (bytesRead == BLOCK_DB)
                        {
                            streamWriter.BaseStream.Write(data, 0, data.Length);
                            bytesRead = streamReader.BaseStream.Read(data, 0, data.Length);
                            if (bytesRead < BLOCK_DB && bytesRead > 0)
                            {
                                streamWriter.BaseStream.Write(data, 0, bytesRead);
                                break;
                            }
                        }
                    }
                    streamReader.Close();
                }
                streamWriter.Close();
            }
        }

        /// <summary>
        /// Same backup as CreateBakInDevice1, for the layout under /var/mobile/Media, with the same
        /// copy loop.
        /// </summary>
        public void CreateBakInDevice2(int res1, int res2)
        {
            iPhoneFile reader;

            reader = iPhoneFile.Open(m_phone, "/var/mobile/Media/iTunes_Control/iTunes/iTunesDB", FileAccess.Read, res1);

            iPhoneFile writer;
            writer = iPhoneFile.Open(m_phone, "/var/mobile/Media/iTunes_Control/iTunes/iTunesDB.bak", FileAccess.Write, res2);


            using (StreamWriter streamWriter = new StreamWriter(writer))
            {
                using (StreamReader streamReader = new StreamReader(reader))
                {
                    int bytesRead;
                    byte[] data = new byte[BLOCK_DB];

                    bytesRead = streamReader.BaseStream.Read(data, 0, BLOCK_DB);
                    if (bytesRead < BLOCK_DB && bytesRead > 0)
                    {
                        streamWriter.BaseStream.Write(data, 0, bytesRead);
                    }
                    else
                    {
                        while (bytesRead == BLOCK_DB)
                        {
                            streamWriter.BaseStream.Write(data, 0, data.Length);
                            bytesRead = streamReader.BaseStream.Read(data, 0, data.Length);
                            if (bytesRead < BLOCK_DB && bytesRead > 0)
                            {
                                streamWriter.BaseStream.Write(data, 0, bytesRead);
                                break;
                            }
                        }
                    }
                    streamReader.Close();
                }
                streamWriter.Close();
            }
        }

        /// <summary>
        /// Copies the device database to the PC file named by path plus 'iTunesDB'. A path of
        /// 'C:\db\' gives 'C:\db\iTunesDB', while 'C:\db' gives 'C:\dbiTunesDB'.
        /// </summary>
        public void CopyDBFromDeviceToPC1(String path)
        {
            iPhoneFile reader;
            int res1 = 0;

            try
	        {
		        reader = iPhoneFile.Open(m_phone, "/iTunes_Control/iTunes/iTunesDB", FileAccess.Read, res1);
	        }
	        catch(System.Exception e)
	        {
                // Passed on, so that the handler ends early and DoXML reports that nothing was copied.
                throw;
	        }

            String newPath = path + "iTunesDB";
            // FileMode.Create makes or truncates the PC file before the StreamWriter opens it
            // again for writing.
            System.IO.FileStream fileTemp = new System.IO.FileStream(newPath, System.IO.FileMode.Create);
            fileTemp.Close();

            // The PC file is written through the StreamWriter's BaseStream, so the bytes land
            // unchanged. Closing the writer flushes and closes the file.
            using (StreamWriter streamWriter = new StreamWriter(newPath))
            {
                using (StreamReader streamReader = new StreamReader(reader))
                {
                    int bytesRead;
                    byte[] data = new byte[BLOCK_DB];

                    bytesRead = streamReader.BaseStream.Read(data, 0, BLOCK_DB);
                    if (bytesRead < BLOCK_DB && bytesRead > 0)
                    {
                        streamWriter.BaseStream.Write(data, 0, bytesRead);
                    }
                    else
                    {
                        while (bytesRead == BLOCK_DB)
                        {
                            streamWriter.BaseStream.Write(data, 0, data.Length);
                            bytesRead = streamReader.BaseStream.Read(data, 0, data.Length);
                            if (bytesRead < BLOCK_DB && bytesRead > 0)
                            {
                                streamWriter.BaseStream.Write(data, 0, bytesRead);
                                break;
                            }
                        }
                    }
                    streamReader.Close();
                }
                streamWriter.Close();
            }
        }

        /// <summary>
        /// Copies the prefs file from the device to path plus 'iTunesPrefs' in 1 KiB blocks. Unlike
        /// the database copy, an open failure returns quietly and leaves the PC file untouched.
        /// </summary>
        public void CopyPrefsFromDeviceToPC1(String path)
        {
            iPhoneFile reader;
            int res1 = 0;

            try
	        {
		        reader = iPhoneFile.Open(m_phone, "/iTunes_Control/iTunes/iTunesPrefs", FileAccess.Read, res1);
	        }
	        catch(System.Exception e)
	        {
                return;
	        }

            String newPath = path + "iTunesPrefs";
            System.IO.FileStream fileTemp = new System.IO.FileStream(newPath, System.IO.FileMode.Create);
            fileTemp.Close();

            using (StreamWriter streamWriter = new StreamWriter(newPath))
            {
                using (StreamReader streamReader = new StreamReader(reader))
                {
                    int bytesRead;
                    // Example with 1024-byte blocks: a 2500-byte file is read as 1024, 1024 and
                    // 452 bytes.
                    int maxBlockIP = 1024;
                    byte[] data = new byte[maxBlockIP];

                    bytesRead = streamReader.BaseStream.Read(data, 0, maxBlockIP);
                    if (bytesRead < maxBlockIP && bytesRead > 0)
                    {
                        streamWriter.BaseStream.Write(data, 0, bytesRead);
                    }
                    else
                    {
                        while (bytesRead == maxBlockIP)
                        {
                            streamWriter.BaseStream.Write(data, 0, data.Length);
                            bytesRead = streamReader.BaseStream.Read(data, 0, data.Length);
                            if (bytesRead < maxBlockIP && bytesRead > 0)
                            {
                                streamWriter.BaseStream.Write(data, 0, bytesRead);
                                break;
                            }
                        }
                    }
                    streamReader.Close();
                }
                streamWriter.Close();
            }
        }

        /// <summary>
        /// Twin of CopyDBFromDeviceToPC1 for the second layout. Only the device path differs.
        /// </summary>
        public void CopyDBFromDeviceToPC2(String path)
        {
            iPhoneFile reader;
            int res1 = 0;

            try
	        {
		        reader = iPhoneFile.Open(m_phone, "/var/mobile/Media/iTunes_Control/iTunes/iTunesDB", FileAccess.Read, res1);
	        }
	        catch(System.Exception e)
	        {
                // Passed on, so that the handler ends early and DoXML reports that nothing was copied.
                throw;
	        }

            String newPath = path + "iTunesDB";
            System.IO.FileStream fileTemp = new System.IO.FileStream(newPath, System.IO.FileMode.Create);
            fileTemp.Close();

            using (StreamWriter streamWriter = new StreamWriter(newPath))
            {
                using (StreamReader streamReader = new StreamReader(reader))
                {
                    int bytesRead;
                    byte[] data = new byte[BLOCK_DB];

                    bytesRead = streamReader.BaseStream.Read(data, 0, BLOCK_DB);
                    if (bytesRead < BLOCK_DB && bytesRead > 0)
                    {
                        streamWriter.BaseStream.Write(data, 0, bytesRead);
                    }
                    else
                    {
                        while (bytesRead == BLOCK_DB)
                        {
                            streamWriter.BaseStream.Write(data, 0, data.Length);
                            bytesRead = streamReader.BaseStream.Read(data, 0, data.Length);
                            if (bytesRead < BLOCK_DB && bytesRead > 0)
                            {
                                streamWriter.BaseStream.Write(data, 0, bytesRead);
                                break;
                            }
                        }
                    }
                    streamReader.Close();
                }
                streamWriter.Close();
            }
        }

        /// <summary>
        /// Twin of CopyPrefsFromDeviceToPC1 for the second layout. Only the device path differs.
        /// </summary>
        public void CopyPrefsFromDeviceToPC2(String path)
        {
            iPhoneFile reader;
            int res1 = 0;

            try
	        {
		        reader = iPhoneFile.Open(m_phone, "/var/mobile/Media/iTunes_Control/iTunes/iTunesPrefs", FileAccess.Read, res1);
	        }
	        catch(System.Exception e)
	        {
                return;
	        }

            String newPath = path + "iTunesPrefs";
            System.IO.FileStream fileTemp = new System.IO.FileStream(newPath, System.IO.FileMode.Create);
            fileTemp.Close();

            using (StreamWriter streamWriter = new StreamWriter(newPath))
            {
                using (StreamReader streamReader = new StreamReader(reader))
                {
                    int bytesRead;
                    int maxBlockIP = 1024;
                    byte[] data = new byte[maxBlockIP];

                    bytesRead = streamReader.BaseStream.Read(data, 0, maxBlockIP);
                    if (bytesRead < maxBlockIP && bytesRead > 0)
                    {
                        streamWriter.BaseStream.Write(data, 0, bytesRead);
                    }
                    else
                    {
                        while (bytesRead == maxBlockIP)
                        {
                            streamWriter.BaseStream.Write(data, 0, data.Length);
                            bytesRead = streamReader.BaseStream.Read(data, 0, data.Length);
                            if (bytesRead < maxBlockIP && bytesRead > 0)
                            {
                                streamWriter.BaseStream.Write(data, 0, bytesRead);
                                break;
                            }
                        }
                    }
                    streamReader.Close();
                }
                streamWriter.Close();
            }
        }

        /// <summary>
        /// раелизовано с загрузкой цельного блока BLOCK_DB
        /// </summary>
        public UInt64 CopyDBFromPCToDevice1(String path, int res)
        {
            // Writes the PC file at path, used as given, over the device database and returns the
            // number of bytes read from it. The res argument goes only to the open call. An open
            // failure returns 0. A missing PC file throws from StreamReader after the device file
            // is already open.
            iPhoneFile writer;
            UInt64 size = 0;

            try
            {
                writer = iPhoneFile.Open(m_phone, "/iTunes_Control/iTunes/iTunesDB", FileAccess.Write, res);
            }
            catch (System.Exception e)
            {
                return 0;
            }

            using (StreamWriter streamWriter = new StreamWriter(writer))
            {
                using (StreamReader streamReader = new StreamReader(path))
                {
                    int bytesRead;
                    byte[] data = new byte[BLOCK_DB];

                    bytesRead = streamReader.BaseStream.Read(data, 0, BLOCK_DB);
                    // size counts bytes read, not bytes written. Every byte read is written, so
                    // for a completed copy the two match. Example: 65536 bytes give 32768 + 32768
                    // + 0 = 65536.
                    size = (UInt64)bytesRead;

                    if (bytesRead < BLOCK_DB && bytesRead > 0)
                    {
                        streamWriter.BaseStream.Write(data, 0, bytesRead);
                    }
                    else
                    {
                        while (bytesRead == BLOCK_DB)
                        {
                            streamWriter.BaseStream.Write(data, 0, data.Length);
                            bytesRead = streamReader.BaseStream.Read(data, 0, data.Length);
                            size += (UInt64)bytesRead;

                            if (bytesRead < BLOCK_DB && bytesRead > 0)
                            {
                                streamWriter.BaseStream.Write(data, 0, bytesRead);
                                break;
                            }
                        }
                    }
                    streamReader.Close();
                }

                streamWriter.Close();
            }

            return size;
        }

        /// <summary>
        /// Writes the PC prefs file over the device's prefs file in 1 KiB blocks. It returns
        /// nothing, so no size check follows, and an open failure on the device returns quietly.
        /// </summary>
        public void CopyPrefsFromPCToDevice1(String path)
        {
            // The PC file name is appended here: 'C:\db\' becomes 'C:\db\iTunesPrefs'.
            path += "iTunesPrefs";

            iPhoneFile writer;
            int res1 = 0;

            try
            {
                writer = iPhoneFile.Open(m_phone, "/iTunes_Control/iTunes/iTunesPrefs", FileAccess.Write, res1);
            }
            catch (System.Exception e)
            {
                return;
            }

            using (StreamWriter streamWriter = new StreamWriter(writer))
            {
                using (StreamReader streamReader = new StreamReader(path))
                {
                    int bytesRead;
                    int maxBlockIP = 1024;
                    byte[] data = new byte[maxBlockIP];

                    bytesRead = streamReader.BaseStream.Read(data, 0, maxBlockIP);

                    if (bytesRead < maxBlockIP && bytesRead > 0)
                    {
                        streamWriter.BaseStream.Write(data, 0, bytesRead);
                    }
                    else
                    {
                        while (bytesRead == maxBlockIP)
                        {
                            streamWriter.BaseStream.Write(data, 0, data.Length);
                            bytesRead = streamReader.BaseStream.Read(data, 0, data.Length);

                            if (bytesRead < maxBlockIP && bytesRead > 0)
                            {
                                streamWriter.BaseStream.Write(data, 0, bytesRead);
                                break;
                            }
                        }
                    }
                    streamReader.Close();
                }
                streamWriter.Close();
            }
        }

        /// <summary>
        /// Twin of CopyDBFromPCToDevice1 for the second layout. Connecting compares its result with
        /// MESSAGEBD.
        /// </summary>
        public UInt64 CopyDBFromPCToDevice2(String path, int res)
        {
            iPhoneFile writer;
            UInt64 size = 0;

            try
            {
                writer = iPhoneFile.Open(m_phone, "/var/mobile/Media/iTunes_Control/iTunes/iTunesDB", FileAccess.Write, res);
            }
            catch (System.Exception e)
            {
                return 0;
            }

            using (StreamWriter streamWriter = new StreamWriter(writer))
            {
                using (StreamReader streamReader = new StreamReader(path))
                {
                    int bytesRead;
                    byte[] data = new byte[BLOCK_DB];

                    bytesRead = streamReader.BaseStream.Read(data, 0, BLOCK_DB);
                    size = (UInt64)bytesRead;

                    if (bytesRead < BLOCK_DB && bytesRead > 0)
                    {
                        streamWriter.BaseStream.Write(data, 0, bytesRead);
                    }
                    else
                    {
                        while (bytesRead == BLOCK_DB)
                        {
                            streamWriter.BaseStream.Write(data, 0, data.Length);
                            bytesRead = streamReader.BaseStream.Read(data, 0, data.Length);
                            size += (UInt64)bytesRead;

                            if (bytesRead < BLOCK_DB && bytesRead > 0)
                            {
                                streamWriter.BaseStream.Write(data, 0, bytesRead);
                                break;
                            }
                        }
                    }
                    streamReader.Close();
                }

                streamWriter.Close();
            }
            return size;
        }

        public void CopyPrefsFromPCToDevice2(String path)
        {
            // Twin of CopyPrefsFromPCToDevice1 for the second layout.
            iPhoneFile writer;
            int res1 = 0;

            path += "iTunesPrefs";

            try
            {
                writer = iPhoneFile.Open(m_phone, "/var/mobile/Media/iTunes_Control/iTunes/iTunesPrefs", FileAccess.Write, res1);
                }
            catch (System.Exception e)
            {
                return;
            }

            using (StreamWriter streamWriter = new StreamWriter(writer))
            {
                using (StreamReader streamReader = new StreamReader(path))
                {
                    int bytesRead;
                    int maxBlockIP = 1024;
                    byte[] data = new byte[maxBlockIP];

                    bytesRead = streamReader.BaseStream.Read(data, 0, maxBlockIP);

                    if (bytesRead < maxBlockIP && bytesRead > 0)
                    {
                        streamWriter.BaseStream.Write(data, 0, bytesRead);
                    }
                    else
                    {
                        while (bytesRead == maxBlockIP)
                        {
                            streamWriter.BaseStream.Write(data, 0, data.Length);
                            bytesRead = streamReader.BaseStream.Read(data, 0, data.Length);

                            if (bytesRead < maxBlockIP && bytesRead > 0)
                            {
                                streamWriter.BaseStream.Write(data, 0, bytesRead);
                                break;
                            }
                        }
                    }
                    streamReader.Close();
                }
                streamWriter.Close();
            }
        }

        /// <summary>
        /// Copies any device file to any PC path in 5 KiB blocks, using both paths exactly as
        /// given. An open failure on the device returns before the PC file is created.
        /// </summary>
        public void CopyFileFromDeviceToPC(String pathFrom, String pathTo)
        {
            iPhoneFile reader;
            int res1 = 0;

            try
	        {
		        reader = iPhoneFile.Open(m_phone, pathFrom, FileAccess.Read, res1);
	        }
	        catch(System.Exception e)
	        {
                return;
	        }

            System.IO.FileStream fileTemp = new System.IO.FileStream(pathTo, System.IO.FileMode.Create);
            fileTemp.Close();

            using (StreamWriter streamWriter = new StreamWriter(pathTo))
            {
                using (StreamReader streamReader = new StreamReader(reader))
                {
                    int bytesRead;
                    // 5 * 1024 = 5120 bytes per block, so a 12000-byte file goes as 5120, 5120 and
                    // 1760 bytes.
                    int maxBlockSize = 5 * 1024;
                    byte[] data = new byte[maxBlockSize];

                    bytesRead = streamReader.BaseStream.Read(data, 0, maxBlockSize);
                    if (bytesRead < maxBlockSize && bytesRead > 0)
                    {
                        streamWriter.BaseStream.Write(data, 0, bytesRead);
                    }
                    else
                    {
                        while (bytesRead == maxBlockSize)
                        {
                            streamWriter.BaseStream.Write(data, 0, data.Length);
                            bytesRead = streamReader.BaseStream.Read(data, 0, data.Length);
                            if (bytesRead < maxBlockSize && bytesRead > 0)
                            {
                                streamWriter.BaseStream.Write(data, 0, bytesRead);
                                break;
                            }
                        }
                    }
                    streamReader.Close();
                }
                streamWriter.Close();
            }
        }

        /// <summary>
        /// Copies a PC file to the device path in 512 KiB blocks and returns the number of bytes
        /// read, which Connecting compares with MESSAGEFILE. An open failure on the device returns
        /// 0.
        /// </summary>
        public UInt64 CopyFileFromPCToDevice(String pathFrom, String pathTo)
        {
            iPhoneFile writer;
            int res1 = 0;
            UInt64 size = 0;

            try
            {
                writer = iPhoneFile.Open(m_phone, pathTo, FileAccess.Write, res1);
            }
            catch (System.Exception e)
            {
                return 0;
            }

            using (StreamWriter streamWriter = new StreamWriter(writer))
            {
                // The PC file is read through StreamReader.BaseStream, so its raw bytes are sent
                // with no decoding.
                using (StreamReader streamReader = new StreamReader(pathFrom))
                {
                    int bytesRead;
                    byte[] data = new byte[BLOCK_SIZE];

                    bytesRead = streamReader.BaseStream.Read(data, 0, BLOCK_SIZE);
                    size = (UInt64)bytesRead;

                    if (bytesRead < BLOCK_SIZE && bytesRead > 0)
                    {
                        streamWriter.BaseStream.Write(data, 0, bytesRead);
                    }
                    else
                    {
                        while (bytesRead == BLOCK_SIZE)
                        {
                            streamWriter.BaseStream.Write(data, 0, data.Length);
                            bytesRead = streamReader.BaseStream.Read(data, 0, data.Length);
                            size += (UInt64)bytesRead;

                            if (bytesRead < BLOCK_SIZE && bytesRead > 0)
                            {
                                streamWriter.BaseStream.Write(data, 0, bytesRead);
                                break;
                            }
                        }
                    }
                    streamReader.Close();
                }

                streamWriter.Close();
            }

            return size;
        }

        //--------------------------------------------------
        //
        // Gets a path for specified track
        //
        //--------------------------------------------------
        public String GetTrackPath(String path)
        {
            // Finds a free device path for a new track. It searches folders F00 to F99 under the
            // layout's Music folder, each with up to 5000 four-letter names, and keeps the
            // extension of path. It returns the first name that does not exist and can be opened
            // for writing. An empty result means no layout is set, a folder could not be created,
            // or every folder is used up.
            String extension = "";
            String reversedExtension = "";
            int i;

            // Scans from the end and stops after the first '.' it meets: 'song.mp3' collects
            // '3pm.', which is reversed to '.mp3'. Index 0 is never read, so a name with no dot
            // keeps every character but the first ('abc' gives 'bc'), and an empty path gives ''.
            for (i = path.Length - 1; i > 0; i--)
            {
                reversedExtension = reversedExtension + path[i];
                if (path[i] == '.') break;
            }
            for (int j = 0; j < reversedExtension.Length; j++)
                extension = extension + reversedExtension[reversedExtension.Length - 1 - j];

            // create directory;	
            String res1 = "F00";
            // folderIndex 0 matches the starting folder F00, and AAAA matches fileIndex 0.
            int folderIndex = 0;
            String res2 = "AAAA";
            String trackPath;
            if (m_deviceType == DCAT_IDEVICE)
                trackPath = "/iTunes_Control/Music/";
            else
			    if (m_deviceType == DCAT_IPHONE)
				    trackPath = "/var/mobile/Media/iTunes_Control/Music/";
			    else
				    return "";

            // pathLength marks the end of the Music folder path. Trimming to it later drops the
            // folder and file name before new ones are appended.
            int pathLength = trackPath.Length;
            trackPath += res1;

            // The folder is created only if it is missing. A failed create ends the search with
            // ''.
            if ((!m_phone.Exists(trackPath)) && (!m_phone.CreateDirectory(trackPath))) return "";

            trackPath += "/";

            trackPath += res2;
            trackPath += extension;

            UInt32 fileIndex = 0;
            while (true)
            {
                // A candidate must not exist and must open for writing. Any file the test open
                // leaves behind is deleted, so the returned path does not exist when the caller
                // gets it.
                if (!m_phone.Exists(trackPath))
                {
                    /////////проверка на возможность создание файла в новом месте  
                    int resCreate = 0;
                    bool created = true;

                    try
                    {
                        iPhoneFile.Open(m_phone, trackPath, FileAccess.Write, resCreate).Close();
                    }
                    catch (System.Exception e)
                    {
                        // An open failure sets fileIndex to 4999, so the increment below reaches
                        // 5000 and the search moves to the next folder instead of trying more
                        // names in this one.
                        fileIndex = 4999;
                        created = false;
                    }

                    if (created)
                    {
                        if (m_phone.Exists(trackPath))
                            m_phone.DeleteFile(trackPath);

                        return trackPath;
                    }
                }

                // Trims back to '<Music>/<folder>/' before the next name is appended.
                trackPath = trackPath.Substring(0, pathLength);
                trackPath += res1;
                trackPath += "/";


                fileIndex++;

                // After 5000 names (0 to 4999) the search moves to the next folder, and at F99 it
                // gives up. That limits the search to 100 folders of 5000 names each.
                if (fileIndex == 5000)
                {
                    
                    int tens, units;

                    if (folderIndex == 99)
                    {
                        return "";
                    }
                    
                    fileIndex = 0;

                    folderIndex = folderIndex + 1;
                    trackPath = trackPath.Substring(0, pathLength);

                    //create new directoy after exhausting of file list in the previous;
                    tens = folderIndex / 10;
                    // Splits folderIndex into two decimal digits: 12 gives tens 1 and units 2, so
                    // the folder is 'F12'.
                    units = folderIndex - 10 * tens;

                    res1 = "F";

                    switch (tens)
                    {
                        case 0:
                            {
                                res1 += '0';
                                break;
                            }
                        case 1:
                            {
                                res1 += '1';

                                break;
                            }
                        case 2:
                            {
                                res1 += '2';

                                break;
                            }
                        case 3:
                            {
                                res1 += '3';

                                break;
                            }
                        case 4:
                            {
                                res1 += '4';

                                break;
                            }
                        case 5:
                            {
                                res1 += '5';

                                break;
                            }
                        case 6:
                            {
                                res1 += '6';

                                break;
                            }
                        case 7:
                            {
                                res1 += '7';

                                break;
                            }
                        case 8:
                            {
                                res1 += '8';

                                break;
                            }
                        case 9:
                            {
                                res1 += '9';

                                break;
                            }
                    }

                    switch (units)
                    {
                        case 0:
                            {
                                res1 += '0';

                                break;
                            }
                        case 1:
                            {
                                res1 += '1';

                                break;
                            }
                        case 2:
                            {
                                res1 += '2';

                                break;
                            }
                        case 3:
                            {
                                res1 += '3';

                                break;
                            }
                        case 4:
                            {
                                res1 += '4';

                                break;
                            }
                        case 5:
                            {
                                res1 += '5';

                                break;
                            }
                        case 6:
                            {
                                res1 += '6';

                                break;
                            }
                        case 7:
                            {
                                res1 += '7';

                                break;
                            }
                        case 8:
                            {
                                res1 += '8';

                                break;
                            }
                        case 9:
                            {
                                res1 += '9';

                                break;
                            }
                    }
                    // The new folder is created when it is missing, just as F00 was.
                    trackPath += res1;
                    // if directory exists or can be created
                    if ((!m_phone.Exists(trackPath)) && (!m_phone.CreateDirectory(trackPath))) return "";

                    trackPath += "/";
                }

                // Builds the name from fileIndex in base 26, most significant letter first, with A
                // for 0 and Z for 25. Examples: 27 gives the digits 0, 0, 1, 1, which is 'AABB';
                // 4999 gives 0, 7, 10, 7, which is 'AHKH'. fileIndex stays below 17576, so digit1
                // is always 0 and the first letter is always 'A'.
                res2 = "";

                UInt32 digit1, digit2, digit3, digit4;

                // Each digit is the quotient by a power of 26 (17576, 676, 26, 1) taken modulo 26,
                // written out with subtractions. For example, digit3 is fileIndex/26 minus 26
                // times fileIndex/676.
                digit1 = fileIndex / (26 * 676);
                digit2 = fileIndex / 676 - digit1 * 26;
                digit3 = fileIndex / 26 - fileIndex / 676 * 26;
                digit4 = fileIndex - (fileIndex / 26) * 26;

                switch (digit1)
                {
                    case 0:
                        {
                            res2 += 'A';

                            break;
                        }
                    case 1:
                        {
                            res2 += 'B';

                            break;
                        }
                    case 2:
                        {
                            res2 += 'C';

                            break;
                        }
                    case 3:
                        {
                            res2 += 'D';

                            break;
                        }
                    case 4:
                        {
                            res2 += 'E';

                            break;
                        }
                    case 5:
                        {
                            res2 += 'F';

                            break;
                        }
                    case 6:
                        {
                            res2 += 'G';

                            break;
                        }
                    case 7:
                        {
                            res2 += 'H';

                            break;
                        }
                    case 8:
                        {
                            res2 += 'I';

                            break;
                        }
                    case 9:
                        {
                            res2 += 'J';

                            break;
                        }
                    case 10:
                        {
                            res2 += 'K';

                            break;
                        }
                    case 11:
                        {
                            res2 += 'L';

                            break;
                        }
                    case 12:
                        {
                            res2 += 'M';

                            break;
                        }
                    case 13:
                        {
                            res2 += 'N';

                            break;
                        }
                    case 14:
                        {
                            res2 += 'O';

                            break;
                        }
                    case 15:
                        {
                            res2 += 'P';

                            break;
                        }
                    case 16:
                        {
                            res2 += 'Q';

                            break;
                        }
                    case 17:
                        {
                            res2 += 'R';

                            break;
                        }
                    case 18:
                        {
                            res2 += 'S';

                            break;
                        }
                    case 19:
                        {
                            res2 += 'T';

                            break;
                        }
                    case 20:
                        {
                            res2 += 'U';

                            break;
                        }
                    case 21:
                        {
                            res2 += 'V';

                            break;
                        }
                    case 22:
                        {
                            res2 += 'W';

                            break;
                        }
                    case 23:
                        {
                            res2 += 'X';

                            break;
                        }
                    case 24:
                        {
                            res2 += 'Y';

                            break;
                        }
                    case 25:
                        {
                            res2 += 'Z';

                            break;
                        }
                }

                switch (digit2)
                {
                    case 0:
                        {
                            res2 += 'A';

                            break;
                        }
                    case 1:
                        {
                            res2 += 'B';

                            break;
                        }
                    case 2:
                        {
                            res2 += 'C';

                            break;
                        }
                    case 3:
                        {
                            res2 += 'D';

                            break;
                        }
                    case 4:
                        {
                            res2 += 'E';

                            break;
                        }
                    case 5:
                        {
                            res2 += 'F';

                            break;
                        }
                    case 6:
                        {
                            res2 += 'G';

                            break;
                        }
                    case 7:
                        {
                            res2 += 'H';

                            break;
                        }
                    case 8:
                        {
                            res2 += 'I';

                            break;
                        }
                    case 9:
                        {
                            res2 += 'J';

                            break;
                        }
                    case 10:
                        {
                            res2 += 'K';

                            break;
                        }
                    case 11:
                        {
                            res2 += 'L';

                            break;
                        }
                    case 12:
                        {
                            res2 += 'M';

                            break;
                        }
                    case 13:
                        {
                            res2 += 'N';

                            break;
                        }
                    case 14:
                        {
                            res2 += 'O';

                            break;
                        }
                    case 15:
                        {
                            res2 += 'P';

                            break;
                        }
                    case 16:
                        {
                            res2 += 'Q';

                            break;
                        }
                    case 17:
                        {
                            res2 += 'R';

                            break;
                        }
                    case 18:
                        {
                            res2 += 'S';

                            break;
                        }
                    case 19:
                        {
                            res2 += 'T';

                            break;
                        }
                    case 20:
                        {
                            res2 += 'U';

                            break;
                        }
                    case 21:
                        {
                            res2 += 'V';

                            break;
                        }
                    case 22:
                        {
                            res2 += 'W';

                            break;
                        }
                    case 23:
                        {
                            res2 += 'X';

                            break;
                        }
                    case 24:
                        {
                            res2 += 'Y';

                            break;
                        }
                    case 25:
                        {
                            res2 += 'Z';

                            break;
                        }
                }

                switch (digit3)
                {
                    case 0:
                        {
                            res2 += 'A';

                            break;
                        }
                    case 1:
                        {
                            res2 += 'B';

                            break;
                        }
                    case 2:
                        {
                            res2 += 'C';

                            break;
                        }
                    case 3:
                        {
                            res2 += 'D';

                            break;
                        }
                    case 4:
                        {
                            res2 += 'E';

                            break;
                        }
                    case 5:
                        {
                            res2 += 'F';

                            break;
                        }
                    case 6:
                        {
                            res2 += 'G';

                            break;
                        }
                    case 7:
                        {
                            res2 += 'H';

                            break;
                        }
                    case 8:
                        {
                            res2 += 'I';

                            break;
                        }
                    case 9:
                        {
                            res2 += 'J';

                            break;
                        }
                    case 10:
                        {
                            res2 += 'K';

                            break;
                        }
                    case 11:
                        {
                            res2 += 'L';

                            break;
                        }
                    case 12:
                        {
                            res2 += 'M';

                            break;
                        }
                    case 13:
                        {
                            res2 += 'N';

                            break;
                        }
                    case 14:
                        {
                            res2 += 'O';

                            break;
                        }
                    case 15:
                        {
                            res2 += 'P';

                            break;
                        }
                    case 16:
                        {
                            res2 += 'Q';

                            break;
                        }
                    case 17:
                        {
                            res2 += 'R';

                            break;
                        }
                    case 18:
                        {
                            res2 += 'S';

                            break;
                        }
                    case 19:
                        {
                            res2 += 'T';

                            break;
                        }
                    case 20:
                        {
                            res2 += 'U';

                            break;
                        }
                    case 21:
                        {
                            res2 += 'V';

                            break;
                        }
                    case 22:
                        {
                            res2 += 'W';

                            break;
                        }
                    case 23:
                        {
                            res2 += 'X';

                            break;
                        }
                    case 24:
                        {
                            res2 += 'Y';

                            break;
                        }
                    case 25:
                        {
                            res2 += 'Z';

                            break;
                        }
                }

                switch (digit4)
                {
                    case 0:
                        {
                            res2 += 'A';

                            break;
                        }
                    case 1:
                        {
                            res2 += 'B';

                            break;
                        }
                    case 2:
                        {
                            res2 += 'C';

                            break;
                        }
                    case 3:
                        {
                            res2 += 'D';

                            break;
                        }
                    case 4:
                        {
                            res2 += 'E';

                            break;
                        }
                    case 5:
                        {
                            res2 += 'F';

                            break;
                        }
                    case 6:
                        {
                            res2 += 'G';

                            break;
                        }
                    case 7:
                        {
                            res2 += 'H';

                            break;
                        }
                    case 8:
                        {
                            res2 += 'I';

                            break;
                        }
                    case 9:
                        {
                            res2 += 'J';

                            break;
                        }
                    case 10:
                        {
                            res2 += 'K';

                            break;
                        }
                    case 11:
                        {
                            res2 += 'L';

                            break;
                        }
                    case 12:
                        {
                            res2 += 'M';

                            break;
                        }
                    case 13:
                        {
                            res2 += 'N';

                            break;
                        }
                    case 14:
                        {
                            res2 += 'O';

                            break;
                        }
                    case 15:
                        {
                            res2 += 'P';

                            break;
                        }
                    case 16:
                        {
                            res2 += 'Q';

                            break;
                        }
                    case 17:
                        {
                            res2 += 'R';

                            break;
                        }
                    case 18:
                        {
                            res2 += 'S';

                            break;
                        }
                    case 19:
                        {
                            res2 += 'T';

                            break;
                        }
                    case 20:
                        {
                            res2 += 'U';

                            break;
                        }
                    case 21:
                        {
                            res2 += 'V';

                            break;
                        }
                    case 22:
                        {
                            res2 += 'W';

                            break;
                        }
                    case 23:
                        {
                            res2 += 'X';

                            break;
                        }
                    case 24:
                        {
                            res2 += 'Y';

                            break;
                        }
                    case 25:
                        {
                            res2 += 'Z';

                            break;
                        }
                }

                // The extension goes back on, and the loop then tests this new candidate.
                trackPath += res2;
                trackPath += extension;
            }
        }

        /// <summary>
        /// Measures the total size of the files on the device through function 8 and returns
        /// m_diskSize. After a timeout it returns whatever m_diskSize already held, which is 0 for
        /// a new instance.
        /// </summary>
        public UInt64 GetFilesDiskSize()
        {
            // Each of these entry points starts a run, polls m_flag every 25 ms until the handler
            // ends, or about 5 s pass with no device seen, and then unsubscribes the handler.
            Program("", "", "", GET_FILES_SIZE_DEVICE, false);

            // Ticks grow only while m_flag is 0, so once a device has been seen (1) the wait has
            // no limit until the handler ends. With no device, 201 ticks of 25 ms, about 5 s, end
            // the wait.
            System.Threading.Thread.Sleep(200);

            int ticks = 0;
            while (m_flag < 2)
            {
                System.Threading.Thread.Sleep(25);

                if (m_flag == 0)
                    ticks++;

                if (ticks > 200)
                    break;
            }

            System.Threading.Thread.Sleep(200);

            // Removing a new delegate works because delegate equality compares target and method,
            // so this removes the subscription made in Program.
            m_phone.Connect -= new ConnectEventHandler(Connecting);

            return m_diskSize;
        }

        /// <summary>
        /// Runs function 0, which detects the layout and refreshes the database backup. It returns
        /// DCAT_IDEVICE, DCAT_IPHONE, or 0 after a timeout or an early end. m_deviceType is not
        /// cleared at the start, so a completed run that finds neither layout returns the value
        /// from an earlier run on this instance, or 0 for a new one.
        /// </summary>
        public int GetDeviceType()
        {
            Program("", "", "", NO_FUNCTION, true);

            System.Threading.Thread.Sleep(200);

            int ticks = 0;
            while (m_flag < 2)
            {
                System.Threading.Thread.Sleep(25);

                if (m_flag == 0)
                    ticks++;

                if (ticks > 200)
                {
                    m_deviceType = 0;
                    break;
                }
            }

            System.Threading.Thread.Sleep(200);

            m_phone.Connect -= new ConnectEventHandler(Connecting);

            // A handler that ended early named no type.
            if (m_flag != 2)
                m_deviceType = 0;

            return m_deviceType;
        }

        /// <summary>
        /// Returns the size of the device file named by PATHTO in the XML, through function 9. If
        /// the run did not finish and the device still reports being connected, it returns 0.
        /// Otherwise it returns m_filesize, which after a timeout or a disconnection can hold a
        /// value from an earlier run.
        /// </summary>
        public UInt64 GetFileSize()
        {
            Program("", "", "", GET_FILE_SIZE_DEVICE, false);

            System.Threading.Thread.Sleep(200);

            int ticks = 0;
            while (m_flag < 2)
            {
                System.Threading.Thread.Sleep(25);

                if (m_flag == 0)
                    ticks++;

                if (ticks > 200)
                    break;
            }

            System.Threading.Thread.Sleep(200);

            m_phone.Connect -= new ConnectEventHandler(Connecting);
            if (m_flag != 2 && m_phone.IsConnected)
                return 0;
            return m_filesize;
        }

        /// <summary>
        /// Runs function 0 and returns 1 if IsConnected is true once the wait ends, or -1
        /// otherwise.
        /// </summary>
        public int DeviceIsConnected()
        {
            Program("", "", "", NO_FUNCTION, false);

            System.Threading.Thread.Sleep(200);

            // This loop has no tick limit. It ends only when the handler finishes or IsConnected
            // turns false, so a device that reports being connected but raises no Connect event
            // keeps it waiting.
            while ((m_flag < 2) && (m_phone.IsConnected))
            {
                System.Threading.Thread.Sleep(25);
            }

            System.Threading.Thread.Sleep(200);

            m_phone.Connect -= new ConnectEventHandler(Connecting);

            if (m_phone.IsConnected)
                return 1;
            return -1;
        }

        /// <summary>
        /// Puts the backup back over the database in the second layout. A zero-size backup is
        /// deleted and false is returned. Otherwise the backup is renamed to iTunesDB and true is
        /// returned. Connecting calls this only when the database and backup sizes differ.
        /// </summary>
        public Boolean RestoreFromBak2()
        {
            UInt64 bakSize = m_phone.FileSize("/var/mobile/Media/iTunes_Control/iTunes/iTunesDB.bak", m_phone);

            if (bakSize == 0)
            {
                m_phone.DeleteFile("/var/mobile/Media/iTunes_Control/iTunes/iTunesDB.bak");
                return false;
            }

            m_phone.Rename("/var/mobile/Media/iTunes_Control/iTunes/iTunesDB.bak", "/var/mobile/Media/iTunes_Control/iTunes/iTunesDB");

            return true;
        }

        /// <summary>
        /// Twin of RestoreFromBak2 for the first layout, with the same zero-size rule.
        /// </summary>
        public Boolean RestoreFromBak1()
        {
            UInt64 bakSize = m_phone.FileSize("/iTunes_Control/iTunes/iTunesDB.bak", m_phone);


            if (bakSize == 0)
            {
                m_phone.DeleteFile("/iTunes_Control/iTunes/iTunesDB.bak");
                return false;
            }

            m_phone.Rename("/iTunes_Control/iTunes/iTunesDB.bak", "/iTunes_Control/iTunes/iTunesDB");

            return true;
        }

        /// <summary>
        /// Entry point driven by the settings XML: it reads the run's inputs, starts the run with
        /// the FUNCTION digit, waits, and returns a status code. Connecting leaves all other
        /// results in the XML.
        /// </summary>
        public int DoXML()
        {
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            path += "\\BELRINEX\\DRAMEVANMobileUploader\\solrono_prop.xml";

            System.Xml.XmlDocument docXML = new System.Xml.XmlDocument();
            docXML.XmlResolver = null;

            try
            {
                docXML.Load(path);
            }
            catch (System.Exception e)
            {
                // Return codes: 1 means the settings file could not be loaded, 2 means a required
                // node is missing, 3 means the function did not run, and 0 means it ran.
                return 1;
            }

            String pathFrom;
            String pathTo;
            String pathDB;
            String function;
            String pathTrackReal;

            // All five nodes are required. A missing one makes InnerText throw on null, which
            // gives 2.
            string nFROM = "/solrono_prop/PATHFROM";
            string nTO = "/solrono_prop/PATHTO";
            string nDB = "/solrono_prop/PATHDB";
            string nFUNC = "/solrono_prop/FUNCTION";
            string nSAVETO = "/solrono_prop/NEWTRACKPATH";

            try
            {
                System.Xml.XmlNode node;

                node = docXML.SelectSingleNode(nFROM);
                pathFrom = node.InnerText;
                node = docXML.SelectSingleNode(nTO);
                pathTo = node.InnerText;
                node = docXML.SelectSingleNode(nDB);
                pathDB = node.InnerText;
                node = docXML.SelectSingleNode(nFUNC);
                function = node.InnerText;
                node = docXML.SelectSingleNode(nSAVETO);
                pathTrackReal = node.InnerText;
            }
            catch (System.Exception e)
            {
                return 2;
            }

            int nFunc = 0;

            // Only the first character counts: '5' gives 5, '12' gives 1, and a letter gives a
            // value outside 0 to 9, which matches no case. An empty FUNCTION text throws
            // IndexOutOfRangeException out of DoXML, because this line is outside any try.
            nFunc = function[0] - '0';

	        // PATHDB, PATHFROM and PATHTO become m_pathiTunesDB, m_pathFrom and m_pathTo for
	        // Connecting.
	        Program(pathDB, pathFrom, pathTo, nFunc, false);
	
	        // Polls every 50 ms after a 500 ms start. Ticks grow only while m_flag is 0, so a run
	        // that has begun is waited for until it ends.
	        System.Threading.Thread.Sleep(500);

            int res = 0;
            int ticks = 0;
	        while(m_flag < 2)
	        {	
		          System.Threading.Thread.Sleep(50);

		          // About 5 s with no device seen ends the wait.
		          if (m_flag == 0)
		              ticks++;

		          if (ticks > 100)
		              break;
	        }
	
	        System.Threading.Thread.Sleep(200);

	        m_phone.Connect -= new ConnectEventHandler(Connecting);

	        // 3: no device came, or the handler ended without running the function.
	        if (m_flag != 2)
	            res = 3;

            // Returns 0 only when Connecting reached m_flag 2. For FUNCTION 8 that happens as soon
            // as the size is computed.
            return res;
        }

        #endregion
    }
}
