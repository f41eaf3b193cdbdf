/*
 * Holds saved loadout data: owned entries by name, starting empty, plus three integer counters.
 */
using System.Collections.Generic;
using ProperSave;

namespace ROUK.Weapons
{
    public class V1SavedLoadout
    {
        public List<string> owned { get; set; } = new List<string>();
        public int alternates { get; set; }
        public int orders { get; set; }
        public int unequipped { get; set; }
    }
}
