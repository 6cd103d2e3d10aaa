using System;
using System.Runtime.Serialization;

namespace MzapService.Models
{
    // A zone that a player plays in, and the player's split stream in the zone's mixer.
    [Serializable]
    [DataContract]
    public class PlayerZone
    {
        public PlayerZone()
        {

        }

        public PlayerZone(Zone zone)
        {
            this.Zone = zone;
        }

        [DataMember]
        public Zone Zone { get; set; }

        [DataMember]
        public int Channel { get; set; }
    }
}
