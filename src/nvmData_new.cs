using System.Windows.Forms;








namespace ZR6ArchiveUpdate
{
	/// <summary>
	/// New settings layout, also static, so a converter fills these fields in place from the old
	/// layout.
	/// </summary>
	class nvmData_new
	{
		public const int	MAX_PRESETS					= 20; //Number of preset locations
		public const int	MAX_SOURCES					= 6;  // Number of input sources
		public const int	MAX_UNITS					= 3;
		/// <summary>
		/// Worst case is six rear ends at two zones plus two front ends at three zones, giving 6*2
		/// + 2*3 = 18.
		/// </summary>
		public const int	MAX_ZONES_PER_SYS 			= 18;	//Maximum possible zones per system, worst case -
																//system containing six units, six front ends and six rear ends.
		//Note in this system, it is not possible to have six Rear End only modules and no front end modules.
		//Each front end module contains three zones, each rear end only modle contains two zones
		//In a six unit system, there can be a maximum of a configuration containing six rear end modules and four front end modules for a total
		//of eighteen zones
		
       public static char[] start_of_nvm = new char[ 2 ];
        public static ushort[] am_fm_presets = new ushort[ MAX_PRESETS ]; 
		public static char[]	link_mode_flags = new char[ MAX_UNITS],
									page_mode_flags = new char[ MAX_UNITS],
									party_mode_flags = new char[ MAX_UNITS];
   		/// <summary>
   		/// The extra slot gives 19 entries, so zone numbers 1 to 18 can be used directly as
   		/// indexes.
   		/// </summary>
   		public static char[] zone_base_status = new char[ MAX_ZONES_PER_SYS + 1 ],
							zone_treble_status = new char[ MAX_ZONES_PER_SYS + 1 ],
							zone_loudness_status = new char[ MAX_ZONES_PER_SYS + 1 ],
							zone_default_volume = new char[ MAX_ZONES_PER_SYS + 1 ];

		//added for version in the ZRC-18.
		//Zones can be combined, or 'merged', to form larger zones.

		public static char[]	whole_house_room_flags		= new char[ MAX_UNITS],
								max_zone_volume				= new char[MAX_ZONES_PER_SYS + 1],
								zone4_preout_fixed			= new char[ MAX_UNITS],
								zone5_preout_fixed			= new char[ MAX_UNITS],
								zone6_preout_fixed			= new char[ MAX_UNITS];
		
		
		/// <summary>
		/// Gain is sized per zone while names are sized per source, MAX_SOURCES + 1 = 7 entries.
		/// </summary>
		public static char[] source_preamp_gain = new char[ MAX_ZONES_PER_SYS + 1 ], source_name_index = new char[ MAX_SOURCES + 1 ];
		public static char[] eeprom_version_string = new char[ 6 ];
		
		//These variables are used for testing
		public static char radio_band_old, unit_mac_id, next_preset, preset_used, page_volume;
		public static ushort current_fm_channel_old, current_am_channel_old;
		
		/// <summary>
		/// The filler grows from 16 to 54 chars.
		/// </summary>
		public static char[] eeprom_filler = new char[ 54 ];

		#region CRC

		
				public static ushort config_checksum;
		#endregion
	}
}
