/*
 * Plain data shapes passed between the topology search and JSON results: Device is a nested tree
 * built by the search, Device2 a flat copy, and Record one query row.
 */
using System.Collections.Generic;

namespace FeederAnalysis.Models
{
    public class Record
    {
        /// <summary>
        /// Null here stands for a database NULL, since GetRecords replaces DBNull.
        /// </summary>
        public object[] values;
    }

    public class Device
    {
        public int fsc;
        public int ufid;
        public int fdr1;
        public int dir;
        public int ostatus;
        public List<Device> children = new List<Device>();
    }

    public class Device2
    {
        public int fsc;
        public int ufid;
        /// <summary>
        /// Unlike Device.children, these are positions in the same Device2 list, as the tests read
        /// them.
        /// </summary>
        public List<int> children = new List<int>();
        public string tpclid;
        public int cabtype;
        public int ohug;

        /// <summary>
        /// Copies only fsc and ufid; the other fields are left for the caller.
        /// </summary>
        public Device2(Device dv)
        {
            fsc = dv.fsc;
            ufid = dv.ufid;
        }
    }

    public class ChangedDevice
    {
        public int fsc;
        public int ufid;
        public int fdr1;
        public int dir;
        public string clr;
    }

    public class PackedDevice
    {
        public List<Device2> dv_list;
        public List<Record> statistics;
    }

    public class TreeViewNode
    {
        public string id;
        public string parent;
        public string text;
    }

    public class OnSwitch
    {
        public int ufid;
        public string fdr;
    }
}
