/*
 * Loads the connectivity table as links joined at numbered nodes and searches it from one device,
 * breadth-first down or both ways, or as a single walk upstream, returning a Device tree and
 * keeping a flat list of what was reached. CheckChangeInfo reads reported switch and feeder
 * states; the switch states it stores override table statuses in later Process calls, so it must
 * run first for reports to count. SetOffDeviceList should precede CheckChangeInfo so that outages
 * suppress parallel-feeder detection. Lookups between feeder texts, code numbers and switch ids
 * return -1 or an empty string when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;

namespace FeederAnalysis.Models
{
    // 饋線拓樸搜尋：由 connectivity 建出設備樹，並讀取 changeinfo 的開關變化
    public class FeederProcess
    {
        /// <summary>
        /// One device spanning nodes n1 and n2; dir 0 means n1 is its upstream end, dir 1 means n2
        /// is.
        /// </summary>
        class Link
        {
            public int fsc, ufid, n1, n2, fdr1, dir, ostatus;
        }

        NpgsqlConnection m_connection;
        List<Device> m_deviceList = new List<Device>();
        /// <summary>
        /// Stays null until SetOffDeviceList is called; CheckChangeInfo then assumes no feeder has
        /// an outage.
        /// </summary>
        List<ChangedDevice> m_offDeviceList;
        /// <summary>
        /// A later changeinfo row for the same switch overwrites an earlier one.
        /// </summary>
        Dictionary<int, bool> m_reportedOn = new Dictionary<int, bool>(); // 開關 ufid -> 回報投入

        public List<OnSwitch> m_onSwitches = new List<OnSwitch>();
        public List<int> m_offFeeders = new List<int>();
        public List<int> m_shortFeederList = new List<int>();

        public FeederProcess(NpgsqlConnection connection)
        {
            m_connection = connection;
        }

        public List<Record> GetRecords(string sql, params object[] args)
        {
            List<Record> records = new List<Record>();

            using (var cmd = new NpgsqlCommand(sql, m_connection))
            {
                for (int i = 0; i < args.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, args[i]);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        for (int i = 0; i < values.Length; i++)
                            if (values[i] is DBNull)
                                values[i] = null;

                        records.Add(new Record { values = values });
                    }
                }
            }

            return records;
        }

        public bool ArrayFind<T>(List<T> list, T value)
        {
            return list.Contains(value);
        }

        public string CodeNumToCodeTxt(int codenum)
        {
            List<Record> r = GetRecords("select codetxt from public.codelist where codenum = @p0", codenum);
            return r.Count > 0 ? Convert.ToString(r[0].values[0]) : "";
        }

        /// <summary>
        /// -1 marks a text not in codelist; CheckChangeInfo relies on it to tell feeder names from
        /// switch names.
        /// </summary>
        public int CodeTxtToCodeNum(string codetxt)
        {
            List<Record> r = GetRecords("select codenum from public.codelist where codetxt = @p0", codetxt);
            return r.Count > 0 ? Convert.ToInt32(r[0].values[0]) : -1;
        }

        public int BreakerUFIDFromFeederCode(string code)
        {
            List<Record> r = GetRecords("select c.ufid from public.connectivity c join public.codelist l on l.codenum = c.fdr1 where c.fsc = @p0 and l.codetxt = @p1", (int)FSC.BREAKER, code);
            return r.Count > 0 ? Convert.ToInt32(r[0].values[0]) : -1;
        }

        /// <summary>
        /// tid is matched against fsc and oid against ufid; in the test network, (114, 300) gives
        /// X.
        /// </summary>
        public string FeederCodeFromIDs(int tid, int oid)
        {
            List<Record> r = GetRecords("select l.codetxt from public.connectivity c join public.codelist l on l.codenum = c.fdr1 where c.fsc = @p0 and c.ufid = @p1", tid, oid);
            return r.Count > 0 ? Convert.ToString(r[0].values[0]) : "";
        }

        public int EquipNameToSwitchID(string name)
        {
            List<Record> r = GetRecords("select ufid from public.switch where equipname = @p0", name);
            return r.Count > 0 ? Convert.ToInt32(r[0].values[0]) : -1;
        }

        /// <summary>
        /// Null or any other text counts as off; spaces and letter case are ignored.
        /// </summary>
        public bool IsDetectOn(string remark)
        {
            return remark != null && remark.Trim().Equals("ON", StringComparison.OrdinalIgnoreCase);
        }

        public List<Device> GetDeviceList()
        {
            return m_deviceList;
        }

        public void SetOffDeviceList(List<ChangedDevice> offList)
        {
            m_offDeviceList = offList;
        }

        // 讀取開關變化：回報狀態、停電饋線、跳脫的自動開關、短路轉供的饋線
        public void CheckChangeInfo(bool offOnly)
        {
            // All four outputs are rebuilt on each call.
            m_reportedOn.Clear();
            m_onSwitches.Clear();
            m_offFeeders.Clear();
            m_shortFeederList.Clear();

            List<Record> rows = GetRecords("select equipname, feedname, remark from public.changeinfo where pointname in ('LBS開關狀態','GS')");
            foreach (Record row in rows)
            {
                string equipname = Convert.ToString(row.values[0]);
                bool on = IsDetectOn(Convert.ToString(row.values[2]));

                // An equipment name that is a feeder code reports the whole feeder: only off
                // reports are kept, each feeder once, and the row is not treated as a switch.
                int codenum = CodeTxtToCodeNum(equipname);
                if (codenum != -1)
                {
                    if (!on && !m_offFeeders.Contains(codenum))
                        m_offFeeders.Add(codenum);
                    continue;
                }

                int ufid = EquipNameToSwitchID(equipname);
                List<Record> sw = GetRecords("select s.cabtype, c.ostatus, c.fdr1, c.fdr2 from public.switch s join public.connectivity c on c.ufid = s.ufid and c.fsc = @p0 where s.ufid = @p1", (int)FSC.SWITCH, ufid);
                if (sw.Count == 0)
                    continue;

                m_reportedOn[ufid] = on;

                // A switch reported off with a nonzero cabtype is listed with the row's feeder
                // name.
                if (!on && Convert.ToInt32(sw[0].values[0]) != 0)
                    m_onSwitches.Add(new OnSwitch { ufid = ufid, fdr = Convert.ToString(row.values[1]) });

                // 常開聯絡開關投入，且兩饋線都沒有停電設備：兩饋線並聯 (短路轉供)
                if (!offOnly && on && Convert.ToInt32(sw[0].values[1]) == 0)
                {
                    int[] fdrs = { Convert.ToInt32(sw[0].values[2]), Convert.ToInt32(sw[0].values[3]) };
                    // ChangedDevice dir 99 marks a device out of supply; if either joined feeder
                    // has one, this closed tie is not counted as a parallel.
                    if (m_offDeviceList == null || !m_offDeviceList.Any(d => d.dir == 99 && fdrs.Contains(d.fdr1)))
                        foreach (int fdr in fdrs)
                            if (!m_shortFeederList.Contains(fdr))
                                m_shortFeederList.Add(fdr);
                }
            }
        }

        // dir 1: 往下游, 0: 由兩端點搜尋, 2: 往上游找到頂端設備
        public Device Process(int start_ufid, int[] ends, int dir, string[] feeders, bool checkStatus, bool offOnly)
        {
            // Reloads the whole table on each call and replaces the previous list; null columns
            // become 0 through Convert.ToInt32.
            m_deviceList = new List<Device>();

            List<Link> links = new List<Link>();
            Dictionary<int, List<Link>> atNode = new Dictionary<int, List<Link>>();
            foreach (Record r in GetRecords("select fsc, ufid, n1, n2, fdr1, dir, ostatus from public.connectivity"))
            {
                int[] v = r.values.Select(Convert.ToInt32).ToArray();
                Link l = new Link { fsc = v[0], ufid = v[1], n1 = v[2], n2 = v[3], fdr1 = v[4], dir = v[5], ostatus = v[6] };
                links.Add(l);
                foreach (int node in new[] { l.n1, l.n2 })
                {
                    if (!atNode.ContainsKey(node))
                        atNode[node] = new List<Link>();
                    atNode[node].Add(l);
                }
            }

            // Matched on ufid alone, so the first row read wins; an unknown start returns null
            // with an empty device list.
            Link start = links.FirstOrDefault(l => l.ufid == start_ufid);
            if (start == null)
                return null;

            // Unknown feeder texts become -1; enterable admits a breaker only when its fdr1 is a
            // listed feeder, so other feeders' breakers are neither added nor passed, while
            // non-breakers are always admitted.
            List<int> codes = feeders == null ? null : feeders.Select(CodeTxtToCodeNum).ToList();
            Func<Link, bool> enterable = l => codes == null || l.fsc != (int)FSC.BREAKER || codes.Contains(l.fdr1);
            // A reported switch state beats the table status, except that with offOnly an on
            // report is ignored; 1 is on, 0 off.
            Func<Link, int> status = l =>
            {
                bool on;
                if (l.fsc == (int)FSC.SWITCH && m_reportedOn.TryGetValue(l.ufid, out on) && !(offOnly && on))
                    return on ? 1 : 0;
                return l.ostatus;
            };
            // A device in ends, or off while checkStatus is set, is still added but not searched
            // past.
            Func<Link, bool> passable = l => (ends == null || !ends.Contains(l.ufid)) && !(checkStatus && status(l) == 0);
            Func<Link, Device> newDevice = l => new Device { fsc = l.fsc, ufid = l.ufid, fdr1 = l.fdr1, dir = l.dir, ostatus = status(l) };
            // Visited is kept per link, so each device appears once even where the network loops.
            HashSet<Link> visited = new HashSet<Link> { start };

            if (dir == 2)
            {
                Link cur = start;
                m_deviceList.Add(newDevice(cur));
                // Stops after adding a breaker or an impassable device; the start is always
                // passed, even if it is in ends or off.
                while (cur.fsc != (int)FSC.BREAKER && (cur == start || passable(cur)))
                {
                    // The first unvisited enterable link whose downstream end meets this upstream
                    // node is taken, so upstream branches are not explored.
                    int up = cur.dir == 0 ? cur.n1 : cur.n2;
                    Link next = atNode[up].FirstOrDefault(l => !visited.Contains(l) && (l.dir == 0 ? l.n2 : l.n1) == up && enterable(l));
                    if (next == null)
                        break;

                    visited.Add(next);
                    cur = next;
                    // Inserting at 0 orders the list from the topmost device down to the start.
                    m_deviceList.Insert(0, newDevice(cur));
                }
                return m_deviceList[0];
            }

            Device root = newDevice(start);
            m_deviceList.Add(root);

            Queue<(Device dv, int node)> queue = new Queue<(Device, int)>();
            // dir 1 searches only the start's downstream end (n2 for dir 0, n1 for dir 1, none
            // otherwise); dir 0 searches both ends.
            if (dir == 0 || start.dir == 0)
                queue.Enqueue((root, start.n2));
            if (dir == 0 || start.dir == 1)
                queue.Enqueue((root, start.n1));

            while (queue.Count > 0)
            {
                var item = queue.Dequeue();
                foreach (Link l in atNode[item.node])
                {
                    if (visited.Contains(l) || !enterable(l))
                        continue;

                    visited.Add(l);
                    Device dv = newDevice(l);
                    // Records the crossing in the table's convention: 0 when entered at n1 and
                    // left by n2.
                    dv.dir = l.n1 == item.node ? 0 : 1;
                    item.dv.children.Add(dv);
                    m_deviceList.Add(dv);

                    if (passable(l))
                        queue.Enqueue((dv, l.n1 == item.node ? l.n2 : l.n1));
                }
            }

            return root;
        }

        // 統計搜尋到的設備在 category 資料表中 attribute 欄位各值的數量
        public void DeviceStatistics(PackedDevice pdv, string category, string attribute)
        {
            if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(attribute))
                return;

            int[] ids = pdv.dv_list.Select(d => d.ufid).ToArray();
            // Counts the found devices per attribute value, sorted by value: cabtypes 0, 1, 1 give
            // rows (0, 1) and (1, 2). Quoted names match case-sensitively, and a dotted name is
            // one identifier.
            pdv.statistics = GetRecords("select " + QuoteName(attribute) + ", count(*) from " + QuoteName(category) +
                " where ufid = any(@p0) group by 1 order by 1", ids);
        }

        static string QuoteName(string name)
        {
            // Doubles inner quotes: a"b becomes "a""b".
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
