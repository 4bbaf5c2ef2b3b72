/*
 * Converts an older configuration memory image into a larger layout and writes the result to a
 * Temp folder. The image is Intel HEX text: eight 16-byte data records, an end record, and then
 * any other lines. ConvertConfigData skips files that need no conversion and opens a static
 * writer. ReadFile then parses the old records into nvmData_old, CopyOldToNewStructure lays
 * defaults into nvmData_new and copies the old values over them, and ConvertNewStructureToHEX
 * writes sixteen records through GenerateAHexRecord. The end record and the lines that followed
 * the old end record come last. Words are stored low byte first in the hex text.
 */
using System;
using System.IO;

using System.Windows.Forms;

namespace ZR6ArchiveUpdate
{
    /// <summary>
    /// Every field and method is static, so each call overwrites the data of the previous call. Two
    /// conversions must not run at once, because they would share one writer and one pair of data
    /// holders.
    /// </summary>
    class ConfigDataConversion
    {
        // This will convert the old zrcfg file to the new format.

        static string fileName = "\\bin_sample_test_1.zrcfg";

        static string oldPath = Application.StartupPath + "\\data";
        /// <summary>
        /// Ends with a separator, so newPath + fileName is already a full path to the output file.
        /// </summary>
        static string newPath = Application.StartupPath + "\\data\\Temp\\";

        /// <summary>
        /// Six characters including the trailing NUL, so it fills exactly six bytes of record 12.
        /// The output takes this string rather than the version read from the old file.
        /// </summary>
        static string newVersion = "V2.10\0"; // created for this version


        /// <summary>
        /// Opened in ConvertConfigData and closed in its finally block. GenerateAHexRecord writes
        /// through writer, so it only works between that open and that close.
        /// </summary>
        static FileStream newHexFileStrm;
        static StreamWriter writer;

        /// <summary>
        /// Returns true with newFileName equal to oldFileName when no conversion is needed. Returns
        /// false when no file name part can be found or a record is too short for its fields.
        /// newFileName names the Temp copy only after a full conversion.
        /// </summary>
        public static bool ConvertConfigData(string oldFileName, out string newFileName, double currentVersion)
        {
            // do not convert for versions below 2.0

            if (currentVersion < 2.0)
            {
                newFileName = oldFileName;
                return true;
            }


            // first, check if we really need to convert this data. 
            // there may be already new structure in it.

            if(!NeedToConvert(oldFileName))
            {
                // NeedToConvert also returns false when the file cannot be opened or read, so such
                // a file passes through unchanged and this method still reports success.
                newFileName = oldFileName;
                return true;
            }

            // obtain only the filename part

            fileName = "";

            // Scans backwards for the last directory separator. The scan stops before index 0, so
            // a name with no separator, or one only at the start, leaves fileName empty.
            for (int i = oldFileName.Length - 1; i > 0; i--)
            {
                // For example, with "C:\data\a.zrcfg" the separator before "a" is found, fileName
                // becomes "a.zrcfg", and the output path is newPath + "a.zrcfg".
                if (oldFileName[i] == Path.DirectorySeparatorChar)
                {
                    fileName = oldFileName.Substring(i + 1, oldFileName.Length - i - 1);
                    break;
                }
            }

            if (fileName == "")
            {
                newFileName = oldFileName;
                return false;
            }


            // CreateDirectory also creates the missing parent folders of newPath, so the data
            // folder does not need to exist beforehand.
            if (!Directory.Exists(newPath))
            {
                Directory.CreateDirectory(newPath);
            }

            // FileMode.Truncate throws if the file is missing, and CreateNew throws if it exists,
            // so this check picks the mode that fits. Either way, writing starts from an empty
            // file.
            if (File.Exists(newPath + fileName))
            {
                newHexFileStrm = new FileStream(newPath + fileName, FileMode.Truncate, FileAccess.Write);
            }
            else
            {
                newHexFileStrm = new FileStream(newPath + fileName, FileMode.CreateNew, FileAccess.Write);
            }

            writer = new StreamWriter(newHexFileStrm);

            // Order matters: the old fields must be read before they are mapped, and the new
            // records must be written before the end record. After that come the copied trailing
            // lines. A record too short for its fields stops the conversion: the new file is
            // closed all the same, and the archive is not converted.
            try
            {
                ReadFile(oldFileName);
                CopyOldToNewStructure();
                ConvertNewStructureToHEX();

                // This end record must come after all 16 data records. NeedToConvert and
                // WriteTheRestOfFile both find the memory image's end by this exact text.
                writer.WriteLine(":00000001FF"); // the EOF record

                // Errors while copying the trailing lines are logged inside WriteTheRestOfFile and
                // not rethrown. Such an error leaves the return value true, even if fewer lines
                // were copied.
                WriteTheRestOfFile(oldFileName, writer);
            }
            catch (Exception e)
            {
                Program.writeToLog("Exception in ConfigDataConversion: " + e.Message);
                newFileName = oldFileName;
                return false;
            }
            finally
            {
                // Closing the writer flushes any buffered text before its stream is closed. This
                // also runs on the failure path, before the false result is returned.
                writer.Close();
                writer.Dispose();

                newHexFileStrm.Close();
                newHexFileStrm.Dispose();
            }

            // Reached only when every step in the try block finished without an exception.
            newFileName = newPath + fileName;

            return true;
        }


        /// <summary>
        /// Reads the 8 data records of the old layout in file order. Fields run across record
        /// boundaries, so each record's position is tracked by hand. A shorter record or file makes
        /// Substring or ReadLine fail, and that is caught by the caller.
        /// </summary>
        public static void ReadFile(string inFileName)
        {
            string buffer = "";
            string data = string.Empty;
            int index = 0;
            ushort value = 0;

            // The records are read into memory and the file is closed at once, so a record too
            // short for its fields, which stops the reading below, leaves no file open.
            StringReader reader = new StringReader(File.ReadAllText(inFileName));

            index = 9; // now point to beginning of the data. Ignore 1-byte record length and 4-byte record offset
            // Records are taken by their order in the file. Their address, type and checksum
            // fields are not checked, and the record's own checksum after the data is never read.
            buffer = reader.ReadLine();
            System.Console.WriteLine(buffer);

            // Record 1 holds eight words of four hex characters each, low byte first. For example,
            // "3412" becomes 0x1234.
            for (int i = 0; i < 8; i++)
            {
                data = buffer.Substring(index, 4);
                value = HexstringToUInt16(data);
                nvmData_old.am_fm_presets[i] = value;
                index += 4;
            }

            index = 9;
            buffer = reader.ReadLine();
            System.Console.WriteLine(buffer);
            for (int i = 8; i < 16; i++)
            {
                data = buffer.Substring(index, 4);
                value = HexstringToUInt16(data);
                nvmData_old.am_fm_presets[i] = value;
                index += 4;
            }

            // Record 3 ends the presets at index 19, then holds two channel words and four single
            // bytes. That is 8 + 2 + 2 + 4 = 16 bytes, so the last field ends at index 41.
            index = 9;
            buffer = reader.ReadLine();
            System.Console.WriteLine(buffer);

            for (int i = 16; i < 20; i++)
            {
                data = buffer.Substring(index, 4);
                value = HexstringToUInt16(data);
                nvmData_old.am_fm_presets[i] = value;
                index += 4;
            }

            data = buffer.Substring(index, 4);
            value = HexstringToUInt16(data);
            nvmData_old.current_fm_channel_old = value;
            index += 4;

            data = buffer.Substring(index, 4);
            value = HexstringToUInt16(data);
            nvmData_old.current_am_channel_old = value;
            index += 4;

            data = buffer.Substring(index, 2);
            nvmData_old.radio_band_old = HexToChar(data);
            index += 2;

            data = buffer.Substring(index, 2);
            nvmData_old.unit_mac_id = HexToChar(data);
            index += 2;

            data = buffer.Substring(index, 2);
            nvmData_old.next_preset = HexToChar(data);
            index += 2;

            data = buffer.Substring(index, 2);
            nvmData_old.preset_used = HexToChar(data);
            index += 2;

            // Record 4 holds 1 + 3 + 3 + 3 + 6 = 16 single-byte fields. zone_base_status continues
            // in the next record at index 6.
            index = 9;
            buffer = reader.ReadLine();
            System.Console.WriteLine(buffer);

            data = buffer.Substring(index, 2);
            nvmData_old.page_volume = HexToChar(data);
            index += 2;

            for (int i = 0; i < 3; i++)
            {
                data = buffer.Substring(index, 2);
                nvmData_old.link_mode_flags[i] = HexToChar(data);
                index += 2;
            }

            for (int i = 0; i < 3; i++)
            {
                data = buffer.Substring(index, 2);
                nvmData_old.page_mode_flags[i] = HexToChar(data);
                index += 2;
            }

            for (int i = 0; i < 3; i++)
            {
                data = buffer.Substring(index, 2);
                nvmData_old.party_mode_flags[i] = HexToChar(data);
                index += 2;
            }


            for (int i = 0; i < 6; i++)
            {
                data = buffer.Substring(index, 2);
                nvmData_old.zone_base_status[i] = HexToChar(data);
                index += 2;
            }


            // Record 5 finishes zone_base_status, reads seven treble and seven loudness bytes, and
            // starts zone_default_volume: 1 + 7 + 7 + 1 = 16 bytes.
            index = 9;
            buffer = reader.ReadLine();
            System.Console.WriteLine(buffer);

            data = buffer.Substring(index, 2);
            nvmData_old.zone_base_status[6] = HexToChar(data);
            index += 2;

            for (int i = 0; i < 7; i++)
            {
                data = buffer.Substring(index, 2);
                nvmData_old.zone_treble_status[i] = HexToChar(data);
                index += 2;
            }

            for (int i = 0; i < 7; i++)
            {
                data = buffer.Substring(index, 2);
                nvmData_old.zone_loudness_status[i] = HexToChar(data);
                index += 2;
            }

            data = buffer.Substring(index, 2);
            nvmData_old.zone_default_volume[0] = HexToChar(data);
            index += 2;



            // Record 6 reads default volumes 1 to 6, seven preamp gains and three single preout
            // bytes: 6 + 7 + 3 = 16 bytes.
            index = 9;
            buffer = reader.ReadLine();
            System.Console.WriteLine(buffer);

            for (int i = 1; i < 7; i++)
            {
                data = buffer.Substring(index, 2);
                nvmData_old.zone_default_volume[i] = HexToChar(data);
                index += 2;
            }

            for (int i = 0; i < 7; i++)
            {
                data = buffer.Substring(index, 2);
                nvmData_old.source_preamp_gain[i] = HexToChar(data);
                index += 2;
            }

            data = buffer.Substring(index, 2);
            nvmData_old.zone4_preout_fixed = HexToChar(data);
            index += 2;

            data = buffer.Substring(index, 2);
            nvmData_old.zone5_preout_fixed = HexToChar(data);
            index += 2;

            data = buffer.Substring(index, 2);
            nvmData_old.zone6_preout_fixed = HexToChar(data);
            index += 2;

            // Record 7 reads seven source name indexes and the first nine filler bytes.
            index = 9;
            buffer = reader.ReadLine();
            System.Console.WriteLine(buffer);

            for (int i = 0; i < 7; i++)
            {
                data = buffer.Substring(index, 2);
                nvmData_old.source_name_index[i] = HexToChar(data);
                index += 2;
            }

            for (int i = 0; i < 9; i++)
            {
                data = buffer.Substring(index, 2);
                nvmData_old.eeprom_filler[i] = HexToChar(data);
                index += 2;
            }

            // Record 8 reads seven filler bytes, six version bytes, one skipped NUL byte and a
            // two-byte checksum: 7 + 6 + 1 + 2 = 16 bytes.
            index = 9;
            buffer = reader.ReadLine();
            System.Console.WriteLine(buffer);

            for (int i = 9; i < 16; i++)
            {
                data = buffer.Substring(index, 2);
                nvmData_old.eeprom_filler[i] = HexToChar(data);
                index += 2;
            }

            for (int i = 0; i < 6; i++)
            {
                data = buffer.Substring(index, 2);
                nvmData_old.eeprom_version_string[i] = HexToChar(data);
                index += 2;
            }
            index += 2; // ignore the \0 at the end

            // The stored checksum is kept low byte first, like the presets. It is copied unchanged
            // into the new structure.
            data = buffer.Substring(index, 4);
            value = HexstringToUInt16(data);
            nvmData_old.config_checksum = value;
            index += 4;

            reader.Close();
            reader.Dispose();

        }

        private static char HexToChar(string hexString)
        {
            // Parses a two-digit hex string into a char value from 0 to 255; for example, "FF"
            // gives 255. Input that is not hex makes Convert.ToInt32 throw, and ConvertConfigData
            // catches that.
            return (char)Convert.ToInt32(hexString, 16);
        }

        public static string CharToHex(char ch)
        {
            // Gives two lower-case digits for values below 256; for example, (char)188 gives "bc".
            // GenerateAHexRecord upper-cases the finished record.
            return string.Format("{0:x2}", (int)ch);
        }

        /// <summary>
        /// Sets a value for every field of nvmData_new, including the fields the old layout lacks,
        /// such as max_zone_volume, whole_house_room_flags and preout slots 1 and 2.
        /// CopyOldToNewStructure depends on these defaults for anything it does not copy.
        /// </summary>
        static void InitNewStructure()
        {
            // The bound is inclusive, so each zone array must hold MAX_ZONES_PER_SYS + 1 entries,
            // or the loop indexes past its end.
            for (int i = 0; i <= nvmData_new.MAX_ZONES_PER_SYS; i++)
            {
                nvmData_new.zone_base_status[i]       = (char)8;
                nvmData_new.zone_treble_status[i]     = (char)8;
                nvmData_new.zone_loudness_status[i]   = (char)1;
                nvmData_new.zone_default_volume[i]    = (char)188;
                nvmData_new.source_preamp_gain[i]     = (char)0;
            }

            for (int i = 0; i <= nvmData_new.MAX_ZONES_PER_SYS; i++)
            {
                nvmData_new.max_zone_volume[i] = (char)100;
            }

            for (int i = 0; i < nvmData_new.MAX_UNITS; i++)
            {
                nvmData_new.link_mode_flags[i] = HexToChar("00");
                nvmData_new.page_mode_flags[i] = HexToChar("FF");
                nvmData_new.party_mode_flags[i] = HexToChar("FF");
                nvmData_new.whole_house_room_flags[i] = HexToChar("FF");

                nvmData_new.zone4_preout_fixed[i] = (char)0;
                nvmData_new.zone5_preout_fixed[i] = (char)0;
                nvmData_new.zone6_preout_fixed[i] = (char)0;
            }

            SetDefaultPresetsEErom();

            // A zero here would break the rule in these comments, so non-zero defaults are set in
            // case the old file has no value to copy.
            nvmData_new.unit_mac_id = HexToChar("80"); // EEPROM byte can never be 0
            nvmData_new.page_volume = HexToChar("60"); // EEPROM byte can never be 0

            for (int i = 0; i <= nvmData_new.MAX_SOURCES; i++)
            {
                nvmData_new.source_name_index[i] = (char)0;
            }
        }

        static void SetDefaultPresetsEErom()
        {
            // Every preset slot gets the same default word. The loop bound is exclusive, unlike
            // the zone loops above.
            for (int i = 0; i < nvmData_new.MAX_PRESETS; i++) nvmData_new.am_fm_presets[i] = 0x24AE;

            nvmData_new.next_preset = Convert.ToChar(0);
            nvmData_new.preset_used = Convert.ToChar(0);
        }


        static void CopyOldToNewStructure()
        {
            // Must run first: the copies below overwrite only what the old layout holds, and every
            // other field keeps its default.
            InitNewStructure();

            // copy old data that exists in new locations of the structure
            for (int i = 0; i < nvmData_old.MAX_PRESETS; i++)
            {
                // The bound comes from the old layout, whose presets ReadFile filled at indexes 0
                // to 19. The new array must be at least that long.
                nvmData_new.am_fm_presets[i] = nvmData_old.am_fm_presets[i];
            }

            nvmData_new.current_fm_channel_old = nvmData_old.current_fm_channel_old;
            nvmData_new.current_am_channel_old = nvmData_old.current_am_channel_old;
            nvmData_new.radio_band_old = nvmData_old.radio_band_old;
            nvmData_new.unit_mac_id = nvmData_old.unit_mac_id;
            nvmData_new.next_preset = nvmData_old.next_preset;
            nvmData_new.preset_used = nvmData_old.preset_used;

            nvmData_new.page_volume = nvmData_old.page_volume;

            // These bounds come from the new MAX_UNITS, while ReadFile filled three entries of
            // each old flag array. The old arrays must be at least MAX_UNITS long.
            for (int i = 0; i < nvmData_new.MAX_UNITS; i++)
            {
                nvmData_new.link_mode_flags[i] = nvmData_old.link_mode_flags[i];
            }

            for (int i = 0; i < nvmData_new.MAX_UNITS; i++)
            {
                nvmData_new.page_mode_flags[i] = nvmData_old.page_mode_flags[i];
            }

            for (int i = 0; i < nvmData_new.MAX_UNITS; i++)
            {
                nvmData_new.party_mode_flags[i] = nvmData_old.party_mode_flags[i];
            }

            // Only the old zone count is copied. Higher zone indexes keep the defaults from
            // InitNewStructure.
            for (int i = 0; i < nvmData_old.NUMBER_OF_ZONES; i++)
            {
                nvmData_new.zone_base_status[i] = nvmData_old.zone_base_status[i];
            }

            for (int i = 0; i < nvmData_old.NUMBER_OF_ZONES; i++)
            {
                nvmData_new.zone_treble_status[i] = nvmData_old.zone_treble_status[i];
            }

            for (int i = 0; i < nvmData_old.NUMBER_OF_ZONES; i++)
            {
                nvmData_new.zone_loudness_status[i] = nvmData_old.zone_loudness_status[i];
            }

            for (int i = 0; i < nvmData_old.NUMBER_OF_ZONES; i++)
            {
                nvmData_new.zone_default_volume[i] = nvmData_old.zone_default_volume[i];
            }

            for (int i = 0; i < nvmData_old.NUMBER_OF_ZONES; i++)
            {
                nvmData_new.source_preamp_gain[i] = nvmData_old.source_preamp_gain[i];
            }

            // The old layout has one preout byte per zone and the new one has three. The old value
            // goes to slot 0, and slots 1 and 2 keep 0.
            nvmData_new.zone4_preout_fixed[0] = nvmData_old.zone4_preout_fixed;
            nvmData_new.zone5_preout_fixed[0] = nvmData_old.zone5_preout_fixed;
            nvmData_new.zone6_preout_fixed[0] = nvmData_old.zone6_preout_fixed;

            for (int i = 0; i < nvmData_old.NUMBER_OF_ZONES; i++)
            {
                nvmData_new.source_name_index[i] = nvmData_old.source_name_index[i];
            }

            // This copy does not reach the output file: ConvertNewStructureToHEX writes newVersion
            // in the version's place.
            for (int i = 0; i < 6; i++)
            {
                nvmData_new.eeprom_version_string[i] = nvmData_old.eeprom_version_string[i];
            }

            nvmData_new.config_checksum = nvmData_old.config_checksum;

        }

        /// <summary>
        /// Each record must hold exactly 16 bytes, or 32 hex characters, because GenerateAHexRecord
        /// always declares a length of 16. Fields run across record boundaries, so any change to a
        /// field or an array size means recounting every record after it.
        /// </summary>
        static void ConvertNewStructureToHEX()
        {
            string tmp, line;

            int recordNum = 0;

            // Record 0 holds 2 start bytes, the MAC id, the page volume, 3 × 3 preout bytes, the
            // band, the next preset and preset_used: 16 bytes.
            line = "";
            for (int i = 0; i < 2; i++)
            {
                tmp = CharToHex(nvmData_new.start_of_nvm[i]);
                line += tmp;
            }

            tmp = CharToHex(nvmData_new.unit_mac_id);
            line += tmp;

            tmp = CharToHex(nvmData_new.page_volume);
            line += tmp;

            for (int i = 0; i < 3; i++)
            {
                tmp = CharToHex(nvmData_new.zone4_preout_fixed[i]);
                line += tmp;
            }

            for (int i = 0; i < 3; i++)
            {
                tmp = CharToHex(nvmData_new.zone5_preout_fixed[i]);
                line += tmp;
            }

            for (int i = 0; i < 3; i++)
            {
                tmp = CharToHex(nvmData_new.zone6_preout_fixed[i]);
                line += tmp;
            }

            tmp = CharToHex(nvmData_new.radio_band_old);
            line += tmp;

            tmp = CharToHex(nvmData_new.next_preset);
            line += tmp;

            tmp = CharToHex(nvmData_new.preset_used);
            line += tmp;

            GenerateAHexRecord(line, recordNum++);

            // Record 1 holds two channel words and presets 0 to 5: 2 + 2 + 12 = 16 bytes.
            line = "";
            tmp = UInt16ToHexstring(nvmData_new.current_fm_channel_old);
            line += tmp;

            tmp = UInt16ToHexstring(nvmData_new.current_am_channel_old);
            line += tmp;

            for (int i = 0; i < 6; i++)
            {
                tmp = UInt16ToHexstring(nvmData_new.am_fm_presets[i]);
                line += tmp;
            }

            GenerateAHexRecord(line, recordNum++);

            line = "";
            for (int i = 6; i < 14; i++)
            {
                tmp = UInt16ToHexstring(nvmData_new.am_fm_presets[i]);
                line += tmp;
            }

            GenerateAHexRecord(line, recordNum++);

            // Record 3 holds presets 14 to 19, three link flags and the first page flag: 12 + 3 +
            // 1 = 16 bytes.
            line = "";
            for (int i = 14; i < 20; i++)
            {
                tmp = UInt16ToHexstring(nvmData_new.am_fm_presets[i]);
                line += tmp;
            }

            for (int i = 0; i < 3; i++)
            {
                tmp = CharToHex(nvmData_new.link_mode_flags[i]);
                line += tmp;
            }

            tmp = CharToHex(nvmData_new.page_mode_flags[0]);
            line += tmp;

            GenerateAHexRecord(line, recordNum++);

            // Record 4 holds 2 page flags, 3 party flags, 3 whole-house flags and zone base 0 to
            // 7: 16 bytes.
            line = "";
            for (int i = 1; i < 3; i++)
            {
                tmp = CharToHex(nvmData_new.page_mode_flags[i]);
                line += tmp;
            }

            for (int i = 0; i < 3; i++)
            {
                tmp = CharToHex(nvmData_new.party_mode_flags[i]);
                line += tmp;
            }

            for (int i = 0; i < 3; i++)
            {
                tmp = CharToHex(nvmData_new.whole_house_room_flags[i]);
                line += tmp;
            }

            for (int i = 0; i < 8; i++)
            {
                tmp = CharToHex(nvmData_new.zone_base_status[i]);
                line += tmp;
            }

            GenerateAHexRecord(line, recordNum++);

            // Record 5 holds 11 zone base bytes and 5 treble bytes. Record 6 then holds 14 treble
            // bytes and 2 loudness bytes.
            line = "";
            for (int i = 8; i < 19; i++)
            {
                tmp = CharToHex(nvmData_new.zone_base_status[i]);
                line += tmp;
            }

            for (int i = 0; i < 5; i++)
            {
                tmp = CharToHex(nvmData_new.zone_treble_status[i]);
                line += tmp;
            }

            GenerateAHexRecord(line, recordNum++);

            line = "";
            for (int i = 5; i < 19; i++)
            {
                tmp = CharToHex(nvmData_new.zone_treble_status[i]);
                line += tmp;
            }

            for (int i = 0; i < 2; i++)
            {
                tmp = CharToHex(nvmData_new.zone_loudness_status[i]);
                line += tmp;
            }

            GenerateAHexRecord(line, recordNum++);

            line = "";

            for (int i = 2; i < 18; i++)
            {
                tmp = CharToHex(nvmData_new.zone_loudness_status[i]);
                line += tmp;
            }

            GenerateAHexRecord(line, recordNum++);

            // Record 8 holds the last loudness byte and 15 default volumes. Record 9 holds 4
            // default volumes and 12 preamp gains.
            line = "";

            for (int i = 18; i < 19; i++)
            {
                tmp = CharToHex(nvmData_new.zone_loudness_status[i]);
                line += tmp;
            }

            for (int i = 0; i < 15; i++)
            {
                tmp = CharToHex(nvmData_new.zone_default_volume[i]);
                line += tmp;
            }

            GenerateAHexRecord(line, recordNum++);

            line = "";

            for (int i = 15; i < 19; i++)
            {
                tmp = CharToHex(nvmData_new.zone_default_volume[i]);
                line += tmp;
            }

            for (int i = 0; i < 12; i++)
            {
                tmp = CharToHex(nvmData_new.source_preamp_gain[i]);
                line += tmp;
            }

            GenerateAHexRecord(line, recordNum++);

            // Record 10 holds 7 preamp gains, 7 source name indexes and 2 maximum volumes: 16
            // bytes.
            line = "";
            for (int i = 12; i < 19; i++)
            {
                tmp = CharToHex(nvmData_new.source_preamp_gain[i]);
                line += tmp;
            }

            for (int i = 0; i < 7; i++)
            {
                tmp = CharToHex(nvmData_new.source_name_index[i]);
                line += tmp;
            }

			for (int i = 0; i < 2; i++)
            {
                tmp = CharToHex(nvmData_new.max_zone_volume[i]);
                line += tmp;
            }
            GenerateAHexRecord(line, recordNum++);

            line = "";
            for (int i = 2; i < 18; i++)
            {
                tmp = CharToHex(nvmData_new.max_zone_volume[i]);
                line += tmp;
            }
            GenerateAHexRecord(line, recordNum++);

            // Record 12 holds the last maximum volume, 6 version bytes, one FF byte, the 2-byte
            // checksum and 6 zero bytes: 16 bytes.
            line = "";
            for (int i = 18; i < 19; i++)
            {
                tmp = CharToHex(nvmData_new.max_zone_volume[i]);
                line += tmp;
            }

            foreach (char c in newVersion)
            {
                tmp = CharToHex(c);
                line += tmp;
            }
            line += "FF";            

            tmp = UInt16ToHexstring(nvmData_new.config_checksum);
            line += tmp;

            for (int i = 0; i < 6; i++)
            {
                line += "00";
            }
            GenerateAHexRecord(line, recordNum++);

            // Records 13 to 15 are zero padding. The loop indexes only count a running total of
            // zero bytes, 16 per record.
            line = "";
            for (int i = 6; i < 22; i++)
            {
                line += "00";
            }
            GenerateAHexRecord(line, recordNum++);

            line = "";
            for (int i = 22; i < 38; i++)
            {
                line += "00";
            }
            GenerateAHexRecord(line, recordNum++);

            line = "";
            for (int i = 38; i < 54; i++)
            {
                line += "00";
            }
            // This is record 15, at offset 0x00F0, so the new image covers 256 bytes in all.
            GenerateAHexRecord(line, recordNum++);
        }

        static string CalculateCheckSum(string hexString)
        {
            int sum = 0;
            int temp;
            char csum;
            string output;

            // Sums the bytes of the record text, taking two hex characters at a time. The string
            // must have an even length, or Substring throws on the last pair.
            for (int i = 0; i < hexString.Length; i += 2)
            {
                temp = UInt16.Parse(hexString.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                sum += temp;
            }

            // This is the two's complement of the byte sum. For record 13, the header bytes are
            // 0x10, 0x00, 0xD0 and 0x00, and the data bytes are zero, so the sum is 224 and the
            // checksum is 256 − 224 = 32, written "20". The outer % 256 turns a sum that is a
            // multiple of 256 into 0 instead of 256.
            csum = (char)((256 - (sum % 256)) % 256);
            output = CharToHex(csum);

            return output;
        }

        static string GenerateAHexRecord(string data, int recordNum)
        {
            // The length field is fixed at 16 bytes, and data is not checked against it. The
            // caller must pass exactly 32 hex characters.
            string len = "10";
            string offset = string.Empty;
            string type = "00";

            // The address is the record number times 16, in four upper-case digits. For example,
            // record 12 gives 192, written "00C0".
            offset = string.Format("{0:X4}", recordNum * 16);

            string checkSum = CalculateCheckSum(len + offset + type + data);

            string result = ":" + len + offset + type + data + checkSum;
            // Upper-casing after the checksum is harmless, because the hex parsing in
            // CalculateCheckSum accepts either case.
            result = result.ToUpper();

            Console.WriteLine(result);

            writer.WriteLine(result);
            // Each record is flushed as soon as it is written, so every completed record reaches
            // the stream even if a later step throws.
            writer.Flush();

            return result;
        }


        /// <summary>
        /// Swaps the two bytes to put the low byte first. For example, 0x1234 formats as "1234" and
        /// returns "3412". HexstringToUInt16 does the reverse.
        /// </summary>
        static string UInt16ToHexstring(ushort num)
        {
            string buf = string.Format("{0:X4}", num);
            return buf.Substring(2, 2) + buf.Substring(0, 2);
        }

        static ushort HexstringToUInt16(string hexString)
        {
            // Needs at least four characters, or Substring throws. "3412" is reordered to "1234"
            // and parsed as 0x1234.
            return UInt16.Parse(hexString.Substring(2, 2) + hexString.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
        }


        static bool NeedToConvert(string fileFullName)
        {
            FileStream inHexFileStrm = null;
            StreamReader reader = null;

            try
            {
                inHexFileStrm = new FileStream(fileFullName, FileMode.Open, FileAccess.Read);
                reader = new StreamReader(inHexFileStrm);

                int validlineCount = 0;

                // Counts the non-empty lines up to and including the end record. Lines after the
                // end record are not counted, and a file with no end record has all its non-empty
                // lines counted.
                while (!reader.EndOfStream)
                {
                    string tmp = reader.ReadLine();
                    if (tmp.Length > 0)
                    {
                        validlineCount++;
                    }

                    if (tmp == ":00000001FF") break;
                }

                reader.Close();
                reader.Dispose();

                inHexFileStrm.Close();
                inHexFileStrm.Dispose();


                // Nine lines means eight old data records plus the end record. A converted file
                // gives 17, so it is left alone, as is a file with any other count.
                if (validlineCount == 9)
                    return true; // need conversion
                else
                    return false;

            }
            catch (Exception)
            {
                // Any error opening or reading the file counts as no conversion needed. The stream
                // and reader are closed first, if they were opened.
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }

                if (inHexFileStrm != null)
                {
                    inHexFileStrm.Close();
                    inHexFileStrm.Dispose();
                }

                return false;
            }
        }

        static void WriteTheRestOfFile(string oldFile, StreamWriter writer)
        {
            FileStream inHexFileStrm = null;
            StreamReader reader = null;

            try
            {
                inHexFileStrm = new FileStream(oldFile, FileMode.Open, FileAccess.Read);
                reader = new StreamReader(inHexFileStrm);

                string tmp;

                // Skips everything up to and including the end record. If there is none, this loop
                // reads the whole file and nothing is copied.
                while (!reader.EndOfStream)
                {
                    tmp = reader.ReadLine();
                    if (tmp == ":00000001FF")
                        break;
                }

                // Copies the non-empty lines after the old end record, in order, so they follow
                // the new end record.
                while (!reader.EndOfStream)
                {
                    tmp = reader.ReadLine();
                    if (tmp.Length > 0)
                        writer.WriteLine(tmp);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not passed on, so the copy may stop partway without
                // ConvertConfigData knowing.
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }

                if (inHexFileStrm != null)
                {
                    inHexFileStrm.Close();
                    inHexFileStrm.Dispose();
                }

                Program.writeToLog("Exception in ConfigDataConversion: " + e.Message);
            }

            // Runs after both normal completion and a caught error. After an error the reader and
            // stream were already closed in the catch block, so they are closed a second time.
            if (reader != null)
            {
                reader.Close();
                reader.Dispose();
            }

            if (inHexFileStrm != null)
            {
                inHexFileStrm.Close();
                inHexFileStrm.Dispose();
            }

        }
    }
}
