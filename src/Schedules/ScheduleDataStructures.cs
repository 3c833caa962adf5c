using Newtonsoft.Json;
using BelveTia.Models;

namespace BelveTia.Schedules
{
    // Key for a room x type combination
    public class InstanceKey
    {
        public string RoomID { get; set; }
        public string TypeID { get; set; }

        /// <summary>
        /// Value equality on both IDs so keys work in dictionaries; the hash must combine the same
        /// two fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is InstanceKey other)
                return RoomID == other.RoomID && TypeID == other.TypeID;
            return false;
        }

        public override int GetHashCode()
        {
            return (RoomID, TypeID).GetHashCode();
        }
    }

    // Data stored per key - instance count and summed area
    public class InstanceData
    {
        public int Count { get; set; }
        /// <summary>
        /// Count and TotalArea accumulate together per key.
        /// </summary>
        public double TotalArea { get; set; }     // Sum of areas
    }
}
