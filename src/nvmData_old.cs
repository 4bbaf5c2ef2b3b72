/*
 * Holds a fixed layout of stored settings as static fields: radio presets, per-unit mode flags,
 * per-zone tone and volume values, filler, a version string and a checksum. Every array length is
 * fixed when the class is initialized.
 */
using System.Windows.Forms;









namespace ZR6ArchiveUpdate
{
	class nvmData_old
	{
		public const int MAX_PRESETS = 20;

	//used for testing
		public static ushort current_fm_channel_old;
		public static ushort current_am_channel_old;
		
		
		public static ushort[] am_fm_presets = new ushort[MAX_PRESETS]; 
		/// <summary>
		/// One flag per unit, three slots, the same count as MAX_UNITS in nvmData_new.
		/// </summary>
		public static char[] link_mode_flags = new char[ 3];
		public static char[] page_mode_flags = new char[ 3];
		public static char[] party_mode_flags = new char[ 3];

		/// <summary>
		/// Seven slots; the zone arrays and both source arrays below take this length.
		/// </summary>
		public const int NUMBER_OF_ZONES = 7;
		
		public static char[] zone_base_status = new char[ NUMBER_OF_ZONES ];
		public static char[] zone_treble_status = new char[ NUMBER_OF_ZONES ];
		public static char[] zone_loudness_status = new char[ NUMBER_OF_ZONES ];
		public static char[] zone_default_volume = new char[ NUMBER_OF_ZONES ];
		
		public const int MAX_SOURCES = 6;

		public static char[] source_preamp_gain = new char[ NUMBER_OF_ZONES ];
		public static char[] source_name_index = new char[ NUMBER_OF_ZONES ];
		
		//used for testing
		public static char radio_band_old;
	
		/// <summary>
		/// The three preout fields are single chars here, where nvmData_new keeps one per unit.
		/// </summary>
		public static char unit_mac_id,
			next_preset, 
			preset_used, 
			page_volume, 
			
			zone4_preout_fixed,
			zone5_preout_fixed,
			zone6_preout_fixed;
		
		public static char[] eeprom_filler = new char[ 16 ];
		public static char[] eeprom_version_string = new char[ 6 ];
		
		#region CRC

		
				public static ushort config_checksum;
		#endregion
		
	}
} 
