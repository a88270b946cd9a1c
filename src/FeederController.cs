/*
 * Serves a feeder network stored in PostgreSQL, which it reaches through a connection string read
 * from config.xml next to the assembly. It turns the device trees built by FeederProcess into flat
 * lists where children are held as indexes, then adds table data such as cable types, owner ids,
 * power-off states and colors. TopoByFeeder and TopoByUFID return those lists as JSON.
 * FeederEstimation reuses TopoByFeeder's list and pairs switches with RecursiveSwitches. From
 * those pairs it writes an OpenDSS script and a real-time data file to D:\SE. GetChangedDeviceList
 * runs CheckChangeInfo once, then one or two InnerGetChangedDeviceList passes that label devices
 * with direction codes and colors. Each data action opens its own NpgsqlConnection and builds a
 * new FeederProcess on it, so nothing is held between requests except the database and the output
 * files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using FeederAnalysis.Models;
using System.IO;
using System.Reflection;
using System.Xml;
using Npgsql;
using Microsoft.Ajax.Utilities;
using System.Text;

namespace FeederAnalysis.Controllers
{
    /// <summary>
    /// The controller has no fields, so all request state lives in locals and in the FeederProcess
    /// that each action creates and passes down to the helpers.
    /// </summary>
    public class FeederController : Controller
    {
        public string GetBaseUrl()
        {
            var request = HttpContext.Request;
            var appUrl = HttpRuntime.AppDomainAppVirtualPath;

            if (appUrl != "/")
                appUrl = appUrl + "/";

            var baseUrl = string.Format("{0}://{1}{2}", request.Url.Scheme, request.Url.Authority, appUrl);

            return baseUrl;
        }

        /// <summary>
        /// Maps a feature code to a fixed Chinese display label for tree nodes. Codes not listed
        /// here give an empty string, so such a node's text becomes just "[ufid]".
        /// </summary>
        private string NameFromFSC(int fsc)
        {
            switch (fsc)
            {
                case (int)FSC.BUS_BAR:
                    return "匯流排";
                case (int)FSC.CAPACITOR:
                    return "電容";
                case (int)FSC.FAULT_INDICATOR:
                    return "故障指示器";
                case (int)FSC.HIGH_LINE:
                    return "高壓導線";
                case (int)FSC.HIGH_CUSTOMER:
                    return "高壓用戶";
                case (int)FSC.BREAKER:
                    return "斷路器";
                case (int)FSC.HIGH_BOOSTER:
                    return "高壓跳線";
                case (int)FSC.DIST_ENERGY:
                    return "再生能源";
                case (int)FSC.SWITCH:
                    return "開關";
                case (int)FSC.S_TRANSFORMER:
                    return "線路變壓器";
                case (int)FSC.TERMINAL:
                    return "終端";
                case (int)FSC.M_TRANSFORMER:
                    return "主變壓器";
                case (int)FSC.RELAY:
                    return "電驛";
                case (int)FSC.HIGH_NODE:
                    return "高壓節點";
                case (int)FSC.CONNECT:
                    return "直接連接";
                case (int)FSC.BRANCH_NODE:
                    return "導線交叉";
                case (int)FSC.LINE_FEATURE_ATTACH:
                    return "導線變更";
                case (int)FSC.SUBSTATION:
                    return "變電所";
                case (int)FSC.ELEC_POLE:
                    return "電桿";
                case (int)FSC.POWER_ROOM:
                    return "配電室";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Walks the Device tree depth first and adds one TreeViewNode per child, in preorder. Each
        /// node's id is the child's ufid, and its parent field points at the enclosing device's
        /// ufid. The device passed in is never added itself. Only its descendants are.
        /// </summary>
        void CollectDevices(Device dv, List<TreeViewNode> nodes)
        {
            if (dv.children == null)
                return;

            int parent_ufid = dv.ufid;

            for (int i = 0; i < dv.children.Count; i++)
            {
                int this_ufid = dv.children[i].ufid;
                int this_fsc = dv.children[i].fsc;

                // A parent ufid of -1 marks a top-level device, and its children get "#" as their
                // parent. Every other child gets the parent's ufid as text.
                string head_str = "#";
                if (parent_ufid != -1)
                    head_str = parent_ufid.ToString();

                string tail_str = NameFromFSC(this_fsc) + "[" + this_ufid.ToString() + "]";

                nodes.Add(new TreeViewNode { id = this_ufid.ToString(), parent = head_str, text = tail_str });

                // Recursing after the Add puts every parent entry ahead of its children in the
                // list. A device with null children ends that branch at the guard at the top.
                CollectDevices(dv.children[i], nodes);
            }
        }

        /// <summary>
        /// Returns the InnerText of the second top-level node in config.xml, or an empty string if
        /// anything fails. The file is looked up in the directory of the executing assembly, not in
        /// the web root.
        /// </summary>
        string GetConnectionString()
        {
            // CodeBase is a file URI, so it goes through Uri.LocalPath before
            // Path.GetDirectoryName can take the folder from it.
            string curFile = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

            // 拼組完整檔名
            string filename = Path.Combine(curFile, "config.xml");
            string connection = "";

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(filename);
                //获取到根节点
                XmlNode root = doc.FirstChild;
                // If the file starts with an XML declaration, FirstChild is that declaration and
                // NextSibling is the document element. Without a declaration, NextSibling can be
                // null, and the NullReferenceException that follows is swallowed by the catch
                // below.
                XmlNode node = root.NextSibling;

                connection = node.InnerText;
            }
            catch (Exception)
            {
            }

            // A missing file, bad XML or an unexpected layout all end up here as "", and that
            // value is what the callers hand to NpgsqlConnection.
            return connection;
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal. For example,
        /// O'Brien becomes O''Brien. A null value stays null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Flattens FeederProcess's device list into Device2 entries, where each entry's children
        /// are stored as positions in the returned list. The top device is moved to index 0 first,
        /// so callers can treat element 0 as the root. That is how RecursiveSwitches and
        /// FeederEstimation walk the list.
        /// </summary>
        List<Device2> GenerateList(FeederProcess fp, Device top_dv)
        {
            List<Device> dv_list = fp.GetDeviceList();
            List<Device2> dv_list2 = new List<Device2>();

            for (int i = 0; i < dv_list.Count; i++)
            {
                Device dv = dv_list[i];

                // This compares references, not ufids, so it only matches when top_dv is the same
                // object that GetDeviceList returns. If there is no match, the order is left as it
                // was.
                if (dv == top_dv)
                {
                    // Moves the root to the front. The break is needed because the loop index
                    // would no longer be valid once the list has shifted.
                    dv_list.RemoveAt(i);
                    dv_list.Insert(0, dv);
                    break;
                }
            }

            for (int i = 0; i < dv_list.Count; i++)
            {
                Device dv = dv_list[i];
                // Children are filled in below. Every child index is computed after the reorder
                // above, so the indexes stay valid for the final order.
                Device2 dv2 = new Device2(dv);

                for (int j = 0; j < dv.children.Count; j++)
                {
                    Device dv_child = dv.children[j];
                    // A child is found by matching both fsc and ufid, and the first match wins. A
                    // child missing from the list adds no index, and lookups grow with the square
                    // of the list size.
                    for (int k = 0; k < dv_list.Count; k++)
                        if (dv_list[k].fsc == dv_child.fsc && dv_list[k].ufid == dv_child.ufid)
                        {
                            dv2.children.Add(k);
                            break;
                        }
                }

                dv_list2.Add(dv2);
            }

            return dv_list2;
        }

        /// <summary>
        /// Maps the feature codes that have their own table to a schema-qualified table name, for
        /// example FSC.SWITCH gives "public.switch". Any other code gives just "public." with no
        /// table name, so SQL built from it has no table.
        /// </summary>
        public String TableFromFSC(int fsc)
        {
            String tableName = "";
            if (fsc == (int)FSC.BUS_BAR)
            {
                tableName = "busbar";
            }
            else if (fsc == (int)FSC.CAPACITOR)
            {
                tableName = "capacitor";
            }
            else if (fsc == (int)FSC.HIGH_CUSTOMER)
            {
                tableName = "hicustomer";
            }
            else if (fsc == (int)FSC.BREAKER)
            {
                tableName = "breaker";
            }
            else if (fsc == (int)FSC.DIST_ENERGY)
            {
                tableName = "distributedenergy";
            }
            else if (fsc == (int)FSC.SWITCH)
            {
                tableName = "switch";
            }
            else if (fsc == (int)FSC.S_TRANSFORMER)
            {
                tableName = "sxfmr";
            }
            else if (fsc == (int)FSC.M_TRANSFORMER)
            {
                tableName = "mxfmr";
            }
            else if (fsc == (int)FSC.SUBSTATION)
            {
                tableName = "substation";
            }
            else if (fsc == (int)FSC.ELEC_POLE)
            {
                tableName = "pole";
            }
            else if (fsc == (int)FSC.POWER_ROOM)
            {
                tableName = "dsbnroom";
            }
            // The public schema prefix is added for every code, including the ones that fall
            // through.
            return "public." + tableName;
        }

        /// <summary>
        /// Returns every seresult row whose status is 'true'. On each row it sets column 22 to show
        /// whether castinfo_ftu has a record for the coordinate stored in column 2.
        /// </summary>
        public ActionResult GetEstimationResult()
        {
            using (var connection = new NpgsqlConnection(GetConnectionString()))
            {
                connection.Open();

                FeederProcess fp = new FeederProcess(connection);

                List<Record> records = fp.GetRecords("select * from seresult where status='true'");
                for (int i = 0; i < records.Count; i++)
                {
                    Record r = records[i];
                    // Column 2 is read by position, so this depends on the column order that
                    // select * returns from seresult.
                    String coordinate = Convert.ToString(r.values[2]);
                    List<Record> castInfos = fp.GetRecords("select * from castinfo_ftu where coordinate = '" + EscapeSql(coordinate) + "'");
                    // This overwrites whatever the query returned in column 22 before the rows are
                    // serialized.
                    r.values[22] = castInfos.Count > 0 ? 1 : 0;
                    //1.開 0.關
                }

                return new LargeJsonResult { Data = records };
            }
        }

        /// <summary>
        /// Treats a device as an automatic (FTU) switch only if it is a switch and castinfo_ftu has
        /// at least one row whose coordinate equals the switch's tpclid. Any other feature code
        /// returns false without a query.
        /// </summary>
        public bool IsAutoSwitch(FeederProcess fp, Device2 dv)
        {
            if (dv.fsc != (int)FSC.SWITCH)
                return false;

            List<Record> castInfos = fp.GetRecords("select * from castinfo_ftu where coordinate = '" + EscapeSql(dv.tpclid) + "'");

            return castInfos.Count > 0;
        }

        /// <summary>
        /// Builds a three-phase OpenDSS model for one feeder and writes it to D:\SE\SE.txt. It also
        /// writes feeder and FTU measurements to D:\SE\RT_Data.txt. Trunk lines come from pairs of
        /// consecutive switches, with impedance taken from cable lengths. Loads come from FTU power
        /// differences split over transformer capacities. Files are written only when one of them
        /// is missing, and the returned text reports whether they were written.
        /// </summary>
        public ActionResult FeederEstimation(string feeder_code)
        {
            using (var connection = new NpgsqlConnection(GetConnectionString()))
            {
                connection.Open();

                FeederProcess fp = new FeederProcess(connection);

                int phases = 3; // 相數
                double rebfeeder = 0.0001;  //r0
                double xebfeeder = 0.0001;  //x0
                double xeb_pos_feeder = 0.0001; //x1

                // Every bus written into the script gets this suffix, so lines connect all three
                // phase nodes of a bus.
                string bus = ".1.2.3";
                string SE = string.Empty;
                string RTData = string.Empty;

                // These two paths must match the literal paths used in the existence checks
                // further down. The checks repeat the strings instead of using these variables.
                string tsFSE = "D:\\SE\\SE.txt";
                string tsFSeData = "D:\\SE\\RT_Data.txt";

                int checkSE = 0;
                string FTU_DevicePointTotal = string.Empty;

                //原始dv-list
                LargeJsonResult jsonResult = (LargeJsonResult)TopoByFeeder(feeder_code);
                // The cast only works because TopoByFeeder returns a LargeJsonResult whose Data is
                // the List<Device2> from GenerateList. Element 0 is the feeder's breaker side.
                List<Device2> dv_list = (List<Device2>)jsonResult.Data;

                List<SwitchPair> switchPairs = new List<SwitchPair>();//主幹上的開關
                List<SwitchPair> switchPairs2 = new List<SwitchPair>();//支線上的FTU開關
                List<Device2> edges = new List<Device2>();
                List<Device2> transformers = new List<Device2>();
                List<Device2> switches = new List<Device2>();
                // Starts one trunk walk at the first switch in list order with a null switches
                // list. In that mode every switch reached downstream closes a SwitchPair, so
                // switchPairs holds each consecutive switch-to-switch segment.
                for (int i = 0; i < dv_list.Count; i++)
                {
                    Device2 dv = dv_list[i];
                    if (dv.fsc == (int)FSC.SWITCH)
                    {
                        RecursiveSwitches(dv, dv, dv_list, switchPairs, edges, transformers, null, fp);
                        break;
                    }
                }
                // Lines and transformers found after the last trunk switch stay in the shared
                // buffers. Clearing them keeps them out of the first FTU pair below.
                edges.Clear();
                transformers.Clear();

                // Starts a walk from each automatic switch. Because a switches list is passed,
                // only another automatic switch closes a pair, and ordinary switches in between
                // are collected instead.
                for (int i = 0; i < dv_list.Count; i++)
                {
                    Device2 dv = dv_list[i];
                    if (IsAutoSwitch(fp, dv))
                    {
                        RecursiveSwitches(dv, dv, dv_list, switchPairs2, edges, transformers, switches, fp);
                    }
                }

                //OpenDSS 三相
                string initialInfo = "clear\r\nNew Circuit.test\r\n\r\n";

                // Reads the feeder's voltage class, measured voltage and three phase currents by
                // joining voltage and current rows on the feeder nickname. fcb[0] throws if the
                // feeder code has no fcbv row.
                List<Record> fcb = fp.GetRecords
                  ($@"
                select kvtype,datavalue,i_r,i_s,i_t from fcbv LEFT OUTER JOIN fcbi ON fcbv.nickname = fcbi.nickname where fcbv.nickname = '{EscapeSql(feeder_code)}'");
                Record Voltage = fcb[0];
                String kvTypeString = Voltage.values[0].ToString();
                double data = Convert.ToDouble(Voltage.values[1]);
                double pulist = 0;

                // The per-unit source voltage is the measured value divided by the nominal kV,
                // rounded to 3 places. For example, 11.6 on an "11KV" feeder gives 11.6 / 11.4 =
                // 1.01754, which becomes 1.018. Any class text other than "11KV" is divided by
                // 22.8.
                if (kvTypeString == "11KV")
                {
                    pulist = Math.Round(data / 11.4, 3, MidpointRounding.AwayFromZero);
                }
                else
                {
                    pulist = Math.Round(data / 22.8, 3, MidpointRounding.AwayFromZero);
                }

                // These are the fcbi current columns. They are only copied into the first line of
                // RT_Data.txt.
                Int16 R_phase = Convert.ToInt16(Voltage.values[2]);
                Int16 S_phase = Convert.ToInt16(Voltage.values[3]);
                Int16 T_phase = Convert.ToInt16(Voltage.values[4]);

                // kv is the nominal base used both for the circuit's basekv and for turning FTU
                // voltages into per-unit values later.
                double kv = (kvTypeString == "11KV") ? 11.4 : 22.8;
                var Voltagebases_kv = (kvTypeString == "11KV") ? $"Voltagebases=[11.4]\r\nbasekv={kv.ToString()} " : $"Voltagebases=[22.8]\r\nbasekv={kv.ToString()} ";
                var pu = "pu=" + pulist.ToString();
                // The source impedance uses the fixed small values set above, and the source bus
                // is named after the feeder code itself.
                var basicSetting = $" phases={phases.ToString()} bus1={feeder_code} r0={rebfeeder.ToString()} x0={xebfeeder.ToString()} x1={xeb_pos_feeder.ToString()}";
                var point = Voltagebases_kv + pu + basicSetting + "\r\n";

                // DistinctBy here comes from Microsoft.Ajax.Utilities and keeps the first pair for
                // each from-switch ufid. The loop below then goes through the from-switches in the
                // order they first appear, and gathers all pairs for each one.
                List<SwitchPair> distinctSwitchPairs = switchPairs
                    .DistinctBy(p => p.from.ufid).ToList();

                //找到開關主幹
                string CircuitPhase = null;
                for (int i = 0; i < distinctSwitchPairs.Count; i++)
                {
                    var ufid = distinctSwitchPairs[i].from.ufid;
                    // This collects every trunk pair that starts at the same switch, which happens
                    // when a switch has more than one downstream switch in different branches.
                    var dvList = switchPairs
                        .Where(p => p.from.ufid == ufid)
                        .ToList();
                    for (int j = 0; j < dvList.Count; j++)
                    {
                        double r0 = 0.0;
                        double x0 = 0.0;
                        double r1 = 0.0;
                        double x1 = 0.0;

                        double A_length = 0.0;
                        double B_length = 0.0;
                        double AL_length = 0.0;
                        double BL_length = 0.0;


                        // The 1-based position of the pair within its group makes line names
                        // unique when one from-switch feeds several lines.
                        var edgeIndex = j + 1;
                        int coordinateId_f = dvList[j].from.ufid;
                        int coordinateId_t = dvList[j].to.ufid;

                        string coordinate_f = dvList[j].from.tpclid;
                        string coordinate_t = dvList[j].to.tpclid;

                        // Both ends need their loop id to form bus names of the form
                        // tpclid-loopid. from[0] and to[0] throw if a ufid has no row in
                        // public.switch.
                        List<Record> from = fp.GetRecords($@" 
                        select loopid from public.switch where ufid = {coordinateId_f}
                        ");
                        Record fromSwitch = from[0];
                        String fromSwitchInfo = fromSwitch.values[0].ToString();

                        List<Record> to = fp.GetRecords($@"  
                        select loopid from public.switch where ufid = {coordinateId_t}");
                        Record toSwitch = to[0];
                        String toSwitchInfo = toSwitch.values[0].ToString();

                        int edgesNum = dvList[j].edges.Count;


                        // A pair with no high-voltage line between its switches gets the same
                        // small placeholder impedance used for the source.
                        if (edgesNum == 0)
                        {
                            r0 = 0.0001;
                            x0 = 0.0001;
                            r1 = 0.0001;
                            x1 = 0.0001;
                        }
                        else
                        {
                            // These four coefficient sets are multiplied by the summed length of
                            // each cable group. Each set has its own r0, x0, r1 and x1 values.
                            double A_R0 = 0.3684;
                            double A_X0 = 1.0378;
                            double A_R1 = 0.1337;
                            double A_X1 = 0.3544;

                            double B_R0 = 0.5458;
                            double B_X0 = 0.1518;
                            double B_R1 = 0.1075;
                            double B_X1 = 0.1437;
                            for (int k = 0; k < edgesNum; k++)
                            {
                                int CableType = dvList[j].edges[k].cabtype;//地下線或是架空線
                                int Coredwire = dvList[j].edges[k].ohug;//單芯或是多芯
                                                                        //clfeeder

                                //開讀取 edgelength
                                int oid = dvList[j].edges[k].ufid;

                                // Each edge is added to exactly one of four length totals, chosen
                                // by its cabtype and ohug pair: (0,0), (0,1), (1,0) or (1,1). An
                                // edge with any other combination adds nothing, and edgesLength[0]
                                // throws if the edge has no edgelength row.
                                if (CableType == 0 && Coredwire == 0)
                                {
                                    List<Record> edgesLength = fp.GetRecords($@"select edgelength from edgelength where oid = {oid}");
                                    Record edgelengthInfo = edgesLength[0];

                                    // The stored length is divided by 1000 and rounded to 4 places
                                    // before it is added. For example, 1500 adds 1.5 to the total.
                                    double line_Length = Convert.ToDouble(edgelengthInfo.values[0].ToString()) / 1000;

                                    A_length = A_length + Math.Round(line_Length, 4);
                                }

                                if (CableType == 0 && Coredwire == 1)
                                {
                                    List<Record> edgesLength = fp.GetRecords($@"select edgelength from edgelength where oid = {oid}");
                                    Record edgelengthInfo = edgesLength[0];

                                    double line_Length = Convert.ToDouble(edgelengthInfo.values[0].ToString()) / 1000;

                                    B_length = B_length + Math.Round(line_Length, 4);
                                }

                                if (CableType == 1 && Coredwire == 0)
                                {
                                    List<Record> edgesLength = fp.GetRecords($@"select edgelength from edgelength where oid = {oid}");
                                    Record edgelengthInfo = edgesLength[0];

                                    double line_Length = Convert.ToDouble(edgelengthInfo.values[0].ToString()) / 1000;

                                    AL_length = AL_length + Math.Round(line_Length, 4);
                                }

                                if (CableType == 1 && Coredwire == 1)
                                {
                                    List<Record> edgesLength = fp.GetRecords($@"select edgelength from edgelength where oid = {oid}");
                                    Record edgelengthInfo = edgesLength[0];

                                    double line_Length = Convert.ToDouble(edgelengthInfo.values[0].ToString()) / 1000;

                                    BL_length = BL_length + Math.Round(line_Length, 4);
                                }
                            }
                            double A_R0_val = A_R0 * A_length;
                            double A_X0_val = A_X0 * A_length;
                            double A_R1_val = A_R1 * A_length;
                            double A_X1_val = A_X1 * A_length;

                            double B_R0_val = B_R0 * B_length;
                            double B_X0_val = B_X0 * B_length;
                            double B_R1_val = B_R1 * B_length;
                            double B_X1_val = B_X1 * B_length;

                            double AL_R0 = 1.4908;
                            double AL_X0 = 1.4865;
                            double AL_R1 = 0.9635;
                            double AL_X1 = 0.4794;

                            double BL_R0 = 1.3202;
                            double BL_X0 = 0.3705;
                            double BL_R1 = 0.5426;
                            double BL_X1 = 0.1896;

                            double AL_R0_val = AL_R0 * AL_length;
                            double AL_X0_val = AL_X0 * AL_length;
                            double AL_R1_val = AL_R1 * AL_length;
                            double AL_X1_val = AL_X1 * AL_length;

                            double BL_R0_val = BL_R0 * BL_length;
                            double BL_X0_val = BL_X0 * BL_length;
                            double BL_R1_val = BL_R1 * BL_length;
                            double BL_X1_val = BL_X1 * BL_length;

                            // Each sequence value is the sum of the four groups' coefficient times
                            // length, rounded to 4 places. For example, a single 1500 group-A edge
                            // gives r0 = 0.3684 × 1.5 = 0.5526, x0 = 1.5567 and x1 = 0.5316.
                            r0 = Math.Round(A_R0_val + AL_R0_val + BL_R0_val + B_R0_val, 4);
                            x0 = Math.Round(A_X0_val + AL_X0_val + BL_X0_val + B_X0_val, 4);
                            r1 = Math.Round(A_R1_val + AL_R1_val + BL_R1_val + B_R1_val, 4);
                            x1 = Math.Round(A_X1_val + AL_X1_val + BL_X1_val + B_X1_val, 4);
                        }
                        // The very first pair is written as a line from the feeder's source bus to
                        // the first trunk switch. Its to-switch is not used here, so the first
                        // switch's bus links to the source.
                        if (i == 0 && j == 0)
                        {
                            CircuitPhase = CircuitPhase + "New Line." +
                  feeder_code + "-1" + " Phases=" + phases.ToString() + " Bus1=" + feeder_code
                  + "-1" + bus + " Bus2=" + coordinate_f + "-" + fromSwitchInfo + bus
                 + " r0=" + r0.ToString() + " x0=" + x0.ToString() + " r1=" + r1.ToString()
                 + " x1=" + x1.ToString() + "\r\n";
                        }
                        else
                        {
                            // Later pairs are named after the from-switch plus the index within
                            // the group, and they run between the two switches' tpclid-loopid
                            // buses.
                            CircuitPhase = CircuitPhase + "New Line." +
                  coordinate_f + "-" + fromSwitchInfo + "-" + edgeIndex.ToString() + " Phases=" + phases.ToString() + " Bus1=" + coordinate_f + "-" + fromSwitchInfo
                  + bus + " Bus2=" + coordinate_t + "-" + toSwitchInfo + bus
                 + " r0=" + r0.ToString() + " x0=" + x0.ToString() + " r1=" + r1.ToString()
                 + " x1=" + x1.ToString() + "\r\n";
                        }

                    }
                    dvList = null;
                }
                // Blank lines around each block keep the sections of the script apart once they
                // are joined.
                CircuitPhase = "\r\n" + CircuitPhase + "\r\n";


                //Loadinfo
                string CircuitServiceLoad = null;
                // For each FTU branch segment, this measures the power entering at its from end
                // and leaving at its to end. The difference is then spread over the segment's
                // transformers as single-phase loads.
                for (int i = 0; i < switchPairs2.Count; i++)
                {
                    var from_tpclid = switchPairs2[i].from.tpclid;
                    var to_tpclid = switchPairs2[i].to.tpclid;

                    int backboneFTUId = switchPairs2[i].from.ufid;
                    int subTranFTUId = switchPairs2[i].to.ufid;

                    double loadMonitoringBegin = 0;
                    double loadMonitoringEnd = 0;
                    int CaseCheck = 0;

                    // k = 0 handles the upstream (from) switch and k = 1 the downstream (to)
                    // switch. Both ends go through the same case test and measurement code.
                    for (int k = 0; k < 2; k++)
                    {
                        var loadPointCastinfo = (k == 0) ? from_tpclid : to_tpclid;
                        var loadPointFTUId = (k == 0) ? backboneFTUId : subTranFTUId;


                        List<Record> switchNo = fp.GetRecords
                           ($@"
                  select switchno from castinfo_ftu where coordinate = '{EscapeSql(loadPointCastinfo)}'
                ");

                        Record castInfo = switchNo[0];
                        // A switch number longer than 3 characters selects the dual-side reading
                        // (case 4), otherwise the single-side FTU reading (case 2). switchNo[0]
                        // throws if the coordinate is missing from castinfo_ftu.
                        CaseCheck = (castInfo.values[0].ToString().Length > 3) ? 4 : 2;//2.FTU

                        if (CaseCheck == 2)
                        {
                            // This fetches live analog values for every configured point whose
                            // equipment name contains the coordinate and whose point name matches
                            // the phase-current or trunk-voltage pattern.
                            List<Record> realInfo = fp.GetRecords
                      ($@"
                select realai.unikey, datavalue, configai.equipname, configai.pointname from public.realai left join public.configai on configai.unikey = realai.unikey where realai.unikey in (select unikey from public.configai where equipname like '%{EscapeSql(loadPointCastinfo)}%' and pointname similar to '%(相電流|幹線電壓)%')
                    ");

                            double Va1Voltage = 0;
                            double Vb1Voltage = 0;
                            double Vc1Voltage = 0;
                            var A_Phase_Current = 0.0;
                            var B_Phase_Current = 0.0;
                            var C_Phase_Current = 0.0;
                            var backBone_PunitV = 0.0;
                            var backBone_PunitVb_1 = 0.0;
                            var backBone_PunitVc_1 = 0.0;

                            for (int l = 0; l < realInfo.Count; l++)
                            {
                                Record devicePoint = realInfo[l];
                                string pointName = devicePoint.values[3].ToString();

                                switch (pointName)
                                {
                                    case "左側幹線電壓(Va1)":
                                        Va1Voltage = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "左側幹線電壓(Vb1)":
                                        Vb1Voltage = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "左側幹線電壓(Vc1)":
                                        Vc1Voltage = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "A相電流":
                                        A_Phase_Current = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "B相電流":
                                        B_Phase_Current = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "C相電流":
                                        C_Phase_Current = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    default:
                                        break;
                                }

                                // Power is only computed once all three voltages and all three
                                // currents have been seen as non-zero. Because the check runs
                                // after every row, the last row read sets the final value. If any
                                // reading stays zero, the end's power stays 0.
                                if (Va1Voltage != 0 && A_Phase_Current != 0 && Vb1Voltage != 0 && B_Phase_Current != 0 && Vc1Voltage != 0 && C_Phase_Current != 0)
                                {
                                    if (k == 0)
                                    {
                                        // The three-phase product is divided by √3 and rounded to
                                        // 2 places. For example, 11.4 on each phase with 100 A on
                                        // each phase gives 3420 / 1.73205 = 1974.54.
                                        loadMonitoringBegin = Math.Round((Va1Voltage * A_Phase_Current + Vb1Voltage * B_Phase_Current + Vc1Voltage * C_Phase_Current) / Math.Sqrt(3), 2);
                                    }
                                    else
                                    {
                                        loadMonitoringEnd = Math.Round((Va1Voltage * A_Phase_Current + Vb1Voltage * B_Phase_Current + Vc1Voltage * C_Phase_Current) / Math.Sqrt(3), 2);//V與I應為左右路幹線的並聯關係
                                    }
                                }

                            }
                            List<Record> loopId = fp.GetRecords
                   ($@"
                select loopid from public.switch where ufid = {loadPointFTUId}
              ");
                            Record switchLoopId = loopId[0];
                            var loopIdInfo = switchLoopId.values[0].ToString();//迴路號

                            // Per-unit voltages use the feeder's nominal kv and are rounded to 3
                            // places. For example, 11.5 on an 11.4 base becomes 1.009.
                            backBone_PunitV = Math.Round(Va1Voltage / kv, 3);
                            backBone_PunitVb_1 = Math.Round(Vb1Voltage / kv, 3);
                            backBone_PunitVc_1 = Math.Round(Vc1Voltage / kv, 3);


                            // Adds one CSV line per single-sided FTU end: tpclid-loopid, three
                            // per-unit voltages, then three phase currents. Dual-sided ends in
                            // case 4 add no line.
                            FTU_DevicePointTotal = FTU_DevicePointTotal + loadPointCastinfo + "-" + loopIdInfo + "," + backBone_PunitV.ToString() + "," + backBone_PunitVb_1.ToString() + "," + backBone_PunitVc_1.ToString();
                            FTU_DevicePointTotal = FTU_DevicePointTotal + "," + A_Phase_Current.ToString() + "," + B_Phase_Current.ToString() + "," + C_Phase_Current.ToString() + "\r\n";
                        }//CaseCheck == 2
                        else
                        {
                            // For dual-sided switches both sides are read. The begin end keeps the
                            // larger side's power and the end end keeps the smaller, so the
                            // difference covers the load between the switches.
                            List<Record> realInfo = fp.GetRecords
                      ($@"
              select realai.unikey, datavalue, configai.equipname, configai.pointname from public.realai left join public.configai on configai.unikey = realai.unikey where realai.unikey in (select unikey from public.configai where equipname like '%{EscapeSql(loadPointCastinfo)}%' and pointname similar to '%(相電流|幹線電壓)%')
                    ");

                            double Va1Voltage = 0;
                            double Vb1Voltage = 0;
                            double Vc1Voltage = 0;
                            double Va2Voltage = 0;
                            double Vb2Voltage = 0;
                            double Vc2Voltage = 0;
                            double A1_Phase_Current = 0;
                            double B1_Phase_Current = 0;
                            double C1_Phase_Current = 0;
                            double A2_Phase_Current = 0;
                            double B2_Phase_Current = 0;
                            double C2_Phase_Current = 0;

                            var VI_Phase1 = 0.0;
                            var VI_Phase2 = 0.0;

                            for (int w = 0; w < realInfo.Count; w++)
                            {

                                Record devicePoint = realInfo[w];
                                string pointName = devicePoint.values[3].ToString();
                                switch (pointName)
                                {
                                    case "左側幹線電壓(Va1)":
                                        Va1Voltage = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "左側幹線電壓(Vb1)":
                                        Vb1Voltage = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "左側幹線電壓(Vc1)":
                                        Vc1Voltage = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "右側幹線電壓(Va2)":
                                        Va2Voltage = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "右側幹線電壓(Vb2)":
                                        Vb2Voltage = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "右側幹線電壓(Vc2)":
                                        Vc2Voltage = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "左路幹線A相電流":
                                        A1_Phase_Current = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "左路幹線B相電流":
                                        B1_Phase_Current = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "左路幹線C相電流":
                                        C1_Phase_Current = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "右路幹線A相電流":
                                        A2_Phase_Current = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "右路幹線B相電流":
                                        B2_Phase_Current = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    case "右路幹線C相電流":
                                        C2_Phase_Current = Convert.ToDouble(devicePoint.values[1]);//Value to double
                                        break;
                                    default:
                                        break;
                                }

                                // Both sides must have all six readings non-zero before either
                                // power is computed. As in case 2, the last row that meets this
                                // test decides the final values.
                                if (Va1Voltage != 0 && Vb1Voltage != 0 && Vc1Voltage != 0 && A1_Phase_Current != 0 && B1_Phase_Current != 0 && C1_Phase_Current != 0
                                  && Va2Voltage != 0 && Vb2Voltage != 0 && Vc2Voltage != 0 && A2_Phase_Current != 0 && B2_Phase_Current != 0 && C2_Phase_Current != 0)
                                {
                                    VI_Phase1 = Math.Round((Va1Voltage * A1_Phase_Current + Vb1Voltage * B1_Phase_Current + Vc1Voltage * C1_Phase_Current) / Math.Sqrt(3), 2);
                                    VI_Phase2 = Math.Round((Va2Voltage * A2_Phase_Current + Vb2Voltage * B2_Phase_Current + Vc2Voltage * C2_Phase_Current) / Math.Sqrt(3), 2);
                                    // On the upstream end the larger of the two side powers is
                                    // kept. On the downstream end the smaller is kept, and when
                                    // the two are equal either gives the same value.
                                    if (k == 0)
                                    {
                                        if (VI_Phase1.CompareTo(VI_Phase2) > 0)
                                        {
                                            loadMonitoringBegin = VI_Phase1;
                                        }
                                        else
                                        {
                                            loadMonitoringBegin = VI_Phase2;
                                        }
                                    }
                                    else
                                    {
                                        if (VI_Phase1.CompareTo(VI_Phase2) > 0)
                                        {
                                            loadMonitoringEnd = VI_Phase2;
                                        }
                                        else
                                        {
                                            loadMonitoringEnd = VI_Phase1;
                                        }
                                    }
                                    //判斷左右路電壓、電流哪一個比較大，選擇功率較大為負載考慮之功率(兩路可能相等)
                                }
                            }
                        }//CaseCheck == 4
                        //判斷主幹與支線端之開關是採用case 2還是case 4，因為迴路是最多4個會容易出現undefined，所以比較開關編號的長度
                    }

                    // The segment's load is upstream power minus downstream power. For example,
                    // 1974.54 − 1200.00 gives 774.54. A missing reading leaves one side at 0, and
                    // then the whole other value passes through.
                    double sumOfMonitoring = Math.Round(loadMonitoringBegin - loadMonitoringEnd, 2);

                    for (int t = 0; t < switchPairs2[i].transformers.Count; t++)
                    {
                        var sxfmrId = switchPairs2[i].transformers[t].ufid;
                        var sxfmrTpcLid = switchPairs2[i].transformers[t].tpclid;

                        //先找到開關迴路
                        List<Record> switchLoopIdSearch = fp.GetRecords
                  ($@"
                select loopid from public.switch where ufid = {subTranFTUId}
              ");
                        Record switchLoopIdInfo = switchLoopIdSearch[0];
                        string switchLoopId = switchLoopIdInfo.values[0].ToString();

                        // The ids and capacity totals are rebuilt on every pass of the transformer
                        // loop. They always cover all transformers of the pair, so the same totals
                        // are recomputed for each transformer.
                        List<int> deviceIds = new List<int>();
                        deviceIds.AddRange(switchPairs2[i].transformers.Select(x => x.ufid));

                        var deviceIdText = String.Join(",", deviceIds);
                        //將List內的int以逗號分隔，輸出成string


                        List<Record> sxfmrInfos = fp.GetRecords(
                  $@" select ufid,sxfmrcapacity1,sxfmrcapacity2,sxfmrcapacity3 from public.sxfmr where ufid in ({deviceIdText})");

                        // Each transformer's three capacity columns are summed, and the total over
                        // all phases of all transformers becomes the denominator for splitting the
                        // load.
                        double sxfmrcapacity1Sum = 0;
                        double sxfmrcapacity2Sum = 0;
                        double sxfmrcapacity3Sum = 0;

                        for (int w = 0; w < sxfmrInfos.Count; w++)
                        {
                            Record sxfmrCapacity = sxfmrInfos[w];

                            sxfmrcapacity1Sum = sxfmrcapacity1Sum + Convert.ToDouble(sxfmrCapacity.values[1]);
                            sxfmrcapacity2Sum = sxfmrcapacity2Sum + Convert.ToDouble(sxfmrCapacity.values[2]);
                            sxfmrcapacity3Sum = sxfmrcapacity3Sum + Convert.ToDouble(sxfmrCapacity.values[3]);
                        }
                        double sxfmrcapacitySum = sxfmrcapacity1Sum + sxfmrcapacity2Sum + sxfmrcapacity3Sum;

                        // This transformer's own capacities and phase codes are read again on
                        // their own. If the row is missing, the transformer gets no load lines.
                        List<Record> sxfmrInfo = fp.GetRecords(
                    $@"select ufid,sxfmrcapacity1,sxfmrcapacity2,sxfmrcapacity3,phase1,phase2,phase3 from public.sxfmr where ufid = {sxfmrId}");

                        if (sxfmrInfo.Count != 0)
                        {

                            Record sxfmr = sxfmrInfo[0];

                            double sxfmrcapacity1 = Convert.ToDouble(sxfmr.values[1].ToString());
                            double sxfmrcapacity2 = Convert.ToDouble(sxfmr.values[2].ToString());
                            double sxfmrcapacity3 = Convert.ToDouble(sxfmr.values[3].ToString());
                            // phaseMapper gives "name:node". The part before the colon decides
                            // whether the phase is present, and the part after gives the bus node.
                            // For example, code 3 gives node 2, and codes other than 2, 3 and 4
                            // count as absent.
                            var phaseOne = phaseMapper(Convert.ToInt32(sxfmr.values[4].ToString())).Split(':')[0];
                            var phaseTwo = phaseMapper(Convert.ToInt32(sxfmr.values[5].ToString())).Split(':')[0];
                            var phaseThree = phaseMapper(Convert.ToInt32(sxfmr.values[6].ToString())).Split(':')[0];
                            var phaseOneRms = phaseMapper(Convert.ToInt32(sxfmr.values[4].ToString())).Split(':')[1];
                            var phaseTwoRms = phaseMapper(Convert.ToInt32(sxfmr.values[5].ToString())).Split(':')[1];
                            var phaseThreeRms = phaseMapper(Convert.ToInt32(sxfmr.values[6].ToString())).Split(':')[1];


                            if (phaseOne != "無")
                            {
                                // Each present phase gets load in proportion to its capacity
                                // share. For example, 50 out of a pair total of 200 with a segment
                                // load of 800 gives kW=200 on bus tpclid-loopid.1 when the phase
                                // code is 2. The loop id comes from the downstream switch of the
                                // segment.
                                double realLoad1 = Math.Round((sxfmrcapacity1 / sxfmrcapacitySum) * sumOfMonitoring, 2);
                                CircuitServiceLoad = CircuitServiceLoad + "New Load." + sxfmrTpcLid + "-" + switchLoopId + "." + phaseOneRms + " Bus1=" + sxfmrTpcLid + "-" + switchLoopId + "." + phaseOneRms + " Phases=1 kW=" + realLoad1.ToString() + " kvar=0 Vminpu=0.7 Vmaxpu=1.3\r\n";
                            }
                            if (phaseTwo != "無")
                            {
                                double realLoad2 = Math.Round((sxfmrcapacity2 / sxfmrcapacitySum) * sumOfMonitoring, 2);
                                CircuitServiceLoad = CircuitServiceLoad + "New Load." + sxfmrTpcLid + "-" + switchLoopId + "." + phaseTwoRms + " Bus1=" + sxfmrTpcLid + "-" + switchLoopId + "." + phaseTwoRms + " Phases=1 kW=" + realLoad2.ToString() + " kvar=0 Vminpu=0.7 Vmaxpu=1.3\r\n";
                            }
                            if (phaseThree != "無")
                            {
                                double realLoad3 = Math.Round((sxfmrcapacity3 / sxfmrcapacitySum) * sumOfMonitoring, 2);
                                CircuitServiceLoad = CircuitServiceLoad + "New Load." + sxfmrTpcLid + "-" + switchLoopId + "." + phaseThreeRms + " Bus1=" + sxfmrTpcLid + "-" + switchLoopId + "." + phaseThreeRms + " Phases=1 kW=" + realLoad3.ToString() + " kvar=0 Vminpu=0.7 Vmaxpu=1.3\r\n";
                            }
                            //依負載相計算分配負載,單相負載代表檢查是否為0，為0不用加

                        }
                    }

                }

                // If no load line was written, CircuitServiceLoad is still null here.
                // Concatenating null gives an empty string, so only the blank lines remain.
                CircuitServiceLoad = "\r\n" + CircuitServiceLoad + "\r\n";
                var cal1 = "calcv";
                var cal2 = "Solve";
                var cal3 = "Export Voltage";
                var cal4 = "Export Currents";
                // The script order is: reset and new circuit, source settings, lines, loads, then
                // computing voltage bases, solving and exporting voltages and currents.
                SE = initialInfo + point + CircuitPhase + CircuitServiceLoad + cal1 + "\r\n" + cal2 + "\r\n" + cal3 + "\r\n" + cal4;

                // The first RT_Data line repeats the feeder's per-unit voltage for all three
                // phases and appends the R, S and T currents. The FTU lines built above follow it.
                var feederPoint = feeder_code + "," + pulist.ToString() + "," + pulist.ToString() + "," + pulist.ToString() + "," + R_phase.ToString() + "," + S_phase.ToString() + "," + T_phase.ToString() + "\r\n";

                RTData = feederPoint + FTU_DevicePointTotal;
                // The connection is closed before the file I/O, and the using block disposes it
                // again on exit.
                connection.Close();

                try
                {
                    string[,] fileArrays =
                    {
                    {tsFSE,SE}
                    , {tsFSeData,RTData}
                };

                    // Creates the output folder on first use so the writes below do not fail on a
                    // missing directory.
                    if (!Directory.Exists(@"D:\SE\"))
                    {
                        Directory.CreateDirectory(@"D:\SE\");
                        //如果路徑不存在就在D槽生成路徑
                    }
                    // Writing happens only when at least one of the two files is absent. If both
                    // exist, neither is touched and checkSE stays 0.
                    if ((!System.IO.File.Exists(@"D:\SE\SE.txt")) || (!System.IO.File.Exists(@"D:\SE\RT_Data.txt")))
                    {
                        for (int i = 0; i < fileArrays.GetLength(0); i++)
                        {
                            FileInfo file = new FileInfo(fileArrays[i, 0]);
                            //添加頭部已經篩選過想要的Data到TXT 
                            var content = fileArrays[i, 1];
                            saveFile(file, content);
                        }
                        // This is set only after both writes succeed. An exception before this
                        // point leaves it at 0, because the catch below swallows the error.
                        checkSE = 1;
                    }
                }
                catch (Exception)
                {
                }

                // checkSE picks which of the two fixed messages is returned. 0 gives the first
                // message, both when the files already existed and when writing failed.
                var returnResult = (checkSE == 0) ? "正在進行其他估測演算中，請稍後。" : "估測作業進行中，請稍後。";

                return Content(returnResult);
            }
        }

        //儲存txt檔案
        public void saveFile(FileInfo file, string content)
        {
            // Overwrites the file instead of appending, encodes the text as Big5, and WriteLine
            // adds a trailing line break after the content.
            using (StreamWriter sw = new StreamWriter(file.FullName, false, Encoding.GetEncoding("big5")))
            {

                sw.WriteLine(content);
            }
        }

        /// <summary>
        /// Turns a transformer phase code into "label:node". Code 2 gives node 1, 3 gives node 2
        /// and 4 gives node 3. Every other value gives the absent label with node 0.
        /// </summary>
        public string phaseMapper(int phaseType)
        {
            string phase = string.Empty;
            switch (phaseType)
            {
                case 2:
                    phase = "A相:1";
                    break;
                case 3:
                    phase = "B相:2";
                    break;
                case 4:
                    phase = "C相:3";
                    break;
                default:
                    phase = "無:0";
                    break;
            }
            return phase;
        }

        /// <summary>
        /// Describes one stretch between two switches found by RecursiveSwitches. It holds the
        /// starting switch, the ending switch, and copies of the lines and transformers met in
        /// between. The switches list is only set in automatic-switch mode, where it holds the
        /// ordinary switches that were passed.
        /// </summary>
        public class SwitchPair
        {
            public Device2 from;
            public Device2 to;
            public List<Device2> edges;
            public List<Device2> transformers;
            public List<Device2> switches;
        }

        /// <summary>
        /// Walks dv's subtree depth first through the child indexes in dv_list. High-voltage lines
        /// go into edges, line transformers into transformers, and switches may close a SwitchPair.
        /// The edges, transformers and switches lists are buffers shared by the whole walk. A null
        /// switches list means every switch closes a pair; otherwise only automatic switches do.
        /// </summary>
        public void RecursiveSwitches(Device2 dv, Device2 lastSwitch, List<Device2> dv_list, List<SwitchPair> sps, List<Device2> edges, List<Device2> transformers, List<Device2> switches, FeederProcess fp)
        {
            for (int i = 0; i < dv.children.Count; i++)
            {
                // Children are stored as indexes into dv_list by GenerateList, so the list must be
                // the same one the indexes were built against.
                Device2 dv2 = dv_list[dv.children[i]];

                if (dv2.fsc == (int)FSC.HIGH_LINE)
                {
                    edges.Add(dv2);
                }
                else if (dv2.fsc == (int)FSC.S_TRANSFORMER)
                {
                    transformers.Add(dv2);
                }
                else if (dv2.fsc == (int)FSC.SWITCH)
                {
                    // In trunk mode every switch ends the current segment. The buffers are copied
                    // into the pair before they are cleared, so later additions do not change
                    // pairs already stored.
                    if (switches == null)
                    {
                        SwitchPair sp = new SwitchPair
                        {
                            from = lastSwitch,
                            to = dv2,
                            edges = new List<Device2>(edges),
                            transformers = new List<Device2>(transformers)
                        };
                        // Clearing after the copy starts a new segment. The buffers are shared, so
                        // lines in a sibling branch explored later also go into this next segment.
                        edges.Clear();
                        transformers.Clear();

                        sps.Add(sp);
                        // The new lastSwitch is passed down to this switch's subtree. It also
                        // stays in place for the rest of this loop, so later siblings treat it as
                        // their start.
                        lastSwitch = dv2;
                    }
                    else if (IsAutoSwitch(fp, dv2))
                    {
                        // In automatic-switch mode a pair closes only at another FTU switch. The
                        // ordinary switches passed on the way are copied into the pair, and then
                        // the list is cleared.
                        SwitchPair sp = new SwitchPair
                        {
                            from = lastSwitch,
                            to = dv2,
                            edges = new List<Device2>(edges),
                            transformers = new List<Device2>(transformers),
                            switches = new List<Device2>(switches)
                        };
                        edges.Clear();
                        transformers.Clear();
                        switches.Clear();

                        sps.Add(sp);
                        lastSwitch = dv2;
                    }
                    else
                    {
                        // An ordinary switch does not end the segment in this mode. It is only
                        // recorded, and the walk continues below it.
                        switches.Add(dv2);
                    }
                }

                // The walk goes on below every child, whatever its type, including switches that
                // just closed a pair.
                RecursiveSwitches(dv2, lastSwitch, dv_list, sps, edges, transformers, switches, fp);
            }
        }

        /// <summary>
        /// Builds the downstream topology of one feeder from its breaker and flattens it with
        /// GenerateList. Switches and high-voltage lines get their cabtype, and most devices get a
        /// tpclid taken from their own row or their owner's row.
        /// </summary>
        public ActionResult TopoByFeeder(string feeder_code)
        {
            using (var connection = new NpgsqlConnection(GetConnectionString()))
            {
                connection.Open();

                FeederProcess fp = new FeederProcess(connection);

                int breaker_ufid = fp.BreakerUFIDFromFeederCode(feeder_code);
                // The search starts at the breaker that FeederProcess finds for the feeder code.
                // The same code is passed as the only allowed feeder, so the walk stays within it.
                Device dv = fp.Process(breaker_ufid, null, 0, new string[] { feeder_code }, true, false);

                List<Device2> dv_list = GenerateList(fp, dv);

                // Both tables are loaded in full once and then scanned in memory for each device,
                // which avoids one query per line or switch.
                List<Record> edges = fp.GetRecords("select cabtype, ufid from public.edge");
                List<Record> switches = fp.GetRecords("select ufid, cabtype from public.switch");

                for (int i = 0; i < dv_list.Count; i++)
                {
                    Device2 dv2 = dv_list[i];
                    if (dv2.fsc == (int)FSC.HIGH_LINE)
                    {
                        // The first edge row with a matching ufid supplies the cabtype. A line
                        // with no row keeps whatever cabtype Device2 already held.
                        for (int j = 0; j < edges.Count; j++)
                        {
                            Record r = edges[j];
                            if (dv2.ufid == Convert.ToInt32(r.values[1]))
                            {
                                dv2.cabtype = Convert.ToInt32(r.values[0]);
                                break;
                            }
                        }
                    }
                    else if (dv2.fsc == (int)FSC.SWITCH)
                    {
                        for (int j = 0; j < switches.Count; j++)
                        {
                            Record r = switches[j];
                            if (dv2.ufid == Convert.ToInt32(r.values[0]))
                            {
                                dv2.cabtype = Convert.ToInt32(r.values[1]);
                                break;
                            }
                        }
                    }
                }

                for (int i = 0; i < dv_list.Count; i++)
                {
                    Device2 dv2 = dv_list[i];
                    // For these types the tpclid is not stored on the device itself. It is read
                    // from the owner named by ownerfsc and ownerufid, so two queries are needed. A
                    // missing row at either step leaves tpclid unchanged.
                    if (dv2.fsc == (int)FSC.BUS_BAR || dv2.fsc == (int)FSC.CAPACITOR || dv2.fsc == (int)FSC.BREAKER ||
                        dv2.fsc == (int)FSC.SWITCH || dv2.fsc == (int)FSC.M_TRANSFORMER)
                    {
                        // The edges variable is reused for these query results. The edge table
                        // loaded earlier is no longer needed at this point.
                        edges = fp.GetRecords("select ownerfsc, ownerufid from " + TableFromFSC(dv2.fsc) + " where ufid = " + dv2.ufid.ToString());
                        if (edges.Count > 0)
                        {
                            int owner_fsc = Convert.ToInt32(edges[0].values[0]);
                            int owner_ufid = Convert.ToInt32(edges[0].values[1]);

                            edges = fp.GetRecords("select tpclid from " + TableFromFSC(owner_fsc) + " where ufid = " + owner_ufid.ToString());
                            if (edges.Count > 0)
                            {
                                dv2.tpclid = Convert.ToString(edges[0].values[0]);
                            }
                        }
                    }
                    else if (dv2.fsc == (int)FSC.HIGH_CUSTOMER || dv2.fsc == (int)FSC.DIST_ENERGY ||
                        dv2.fsc == (int)FSC.S_TRANSFORMER)
                    {
                        // Customers, distributed energy and line transformers store their owner's
                        // tpclid directly, so one query is enough.
                        edges = fp.GetRecords("select ownertpclid from " + TableFromFSC(dv2.fsc) + " where ufid = " + dv2.ufid.ToString());
                        if (edges.Count > 0)
                        {
                            dv2.tpclid = Convert.ToString(edges[0].values[0]);
                        }
                    }
                }

                connection.Close();

                // FeederEstimation calls this method directly and relies on Data being the
                // List<Device2> built here.
                return new LargeJsonResult { Data = dv_list };
            }
        }

        /// <summary>
        /// Traces the topology from a chosen device. feeder_range and end_ufids are ';'-separated
        /// lists that limit the search by feeder and by stop device. search_dir selects one of
        /// three search sequences. The result is wrapped with statistics for the given category and
        /// attribute.
        /// </summary>
        public ActionResult TopoByUFID(int start_ufid, string end_ufids, int search_dir, string feeder_range, string category, string attribute)
        {
            string[] feeders = null;
            // A null range leaves feeders null, and that null is passed to FeederProcess
            // unchanged.
            if (feeder_range != null)
                feeders = feeder_range.Split(';');

            int[] ends = null;
            if (end_ufids != null && end_ufids != "")
            {
                // A single trailing ';' is removed so that "12;34;" parses to {12, 34} and not to
                // an empty last item. Any non-numeric item makes Convert.ToInt32 throw
                // FormatException.
                if (end_ufids[end_ufids.Length - 1] == ';')
                    end_ufids = end_ufids.Remove(end_ufids.Length - 1);

                string[] ends2 = end_ufids.Split(';');
                ends = new int[ends2.Length];
                for (int i = 0; i < ends2.Length; i++)
                {
                    ends[i] = Convert.ToInt32(ends2[i]);
                }
            }


            using (var connection = new NpgsqlConnection(GetConnectionString()))
            {
                connection.Open();

                FeederProcess fp = new FeederProcess(connection);

                Device dv = null;
                // Mode 1 runs one mode-1 search from the start device.
                if (search_dir == 1)
                {
                    dv = fp.Process(start_ufid, ends, search_dir, feeders, true, false);
                }
                else if (search_dir == 0)
                {
                    // Mode 0 first runs a mode-2 search. It then runs a mode-1 search from the
                    // ufid of the device that search returned, using the same stop list.
                    dv = fp.Process(start_ufid, ends, 2, feeders, true, false);
                    dv = fp.Process(dv.ufid, ends, 1, feeders, true, false);
                }
                else if (search_dir == 2)
                {
                    // Mode 2 follows mode 0, but it adds the start device to the stop list for the
                    // second search. For example, ends {7} with start 5 become {7, 5}.
                    dv = fp.Process(start_ufid, ends, 2, feeders, true, false);

                    // A missing end list is replaced with an empty array so the start device can
                    // still be appended.
                    ends = ends ?? new int[0];
                    int[] ends2 = new int[ends.Length + 1];
                    for (int i = 0; i < ends.Length; i++)
                        ends2[i] = ends[i];

                    ends2[ends.Length] = start_ufid;
                    dv = fp.Process(dv.ufid, ends2, 1, feeders, true, false);
                }

                // Any search_dir other than 0, 1 or 2 leaves dv null here.
                List<Device2> dv_list = GenerateList(fp, dv);

                PackedDevice pdv = new PackedDevice();
                pdv.dv_list = dv_list;

                // DeviceStatistics receives the flattened list inside the PackedDevice and fills
                // in the statistics that are returned with it.
                fp.DeviceStatistics(pdv, category, attribute);

                connection.Close();

                return new LargeJsonResult { Data = pdv };
            }
        }


        /// <summary>
        /// Looks up a feeder code from the two ids through FeederProcess and returns it as JSON.
        /// GET requests are allowed.
        /// </summary>
        public ActionResult FeederCodeFromIDs(int tid, int oid)
        {
            using (var connection = new NpgsqlConnection(GetConnectionString()))
            {
                connection.Open();

                FeederProcess fp = new FeederProcess(connection);
                string r = fp.FeederCodeFromIDs(tid, oid);

                connection.Close();

                return Json(r, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Adds dv and its descendants to cdv_list with dir -1. When it meets a switch whose
        /// cabtype is 0 and whose ufid is not in broken_ids, it stops, and that switch's subtree is
        /// left out.
        /// </summary>
        public void CollectBrokenDevices(FeederProcess fp, Device dv, List<int> broken_ids, List<ChangedDevice> cdv_list)
        {
            if (dv.fsc == (int)FSC.SWITCH)
            {
                List<Record> r = fp.GetRecords("select cabtype from public.switch where ufid = " + dv.ufid.ToString());
                int is_auto_switch = Convert.ToInt32(r[0].values[0]);
                // r[0] assumes the switch has a row in public.switch. A switch with a non-zero
                // cabtype, or one listed in broken_ids, is included and the walk continues past
                // it.
                if (is_auto_switch == 0 && !fp.ArrayFind(broken_ids, dv.ufid))
                    return;
            }

            ChangedDevice c = new ChangedDevice();
            c.fsc = dv.fsc;
            c.ufid = dv.ufid;
            // -1 is the same value the fault merge in InnerGetChangedDeviceList writes onto
            // existing entries.
            c.dir = -1;
            cdv_list.Add(c);

            for (int i = 0; i < dv.children.Count; i++)
            {
                CollectBrokenDevices(fp, dv.children[i], broken_ids, cdv_list);
            }
        }

        /// <summary>
        /// Produces the list of changed devices for the client. A first CheckChangeInfo on its own
        /// connection decides whether one pass or two passes of InnerGetChangedDeviceList are
        /// needed.
        /// </summary>
        public ActionResult GetChangedDeviceList()
        {
            // The first pass runs only to read m_onSwitches. Its connection is closed before the
            // passes below, and each pass opens its own connection.
            bool bReSearch = false;

            using (var connection = new NpgsqlConnection(GetConnectionString()))
            {
                connection.Open();

                FeederProcess fp = new FeederProcess(connection);

                // 1. 先搜一次自動開關，並將先前的自動開關串列記錄下來
                fp.CheckChangeInfo(false);

                // 2. 有自動開關導致跳脫再搜一次
                bReSearch = (fp.m_onSwitches.Count > 0);

                connection.Close();
            }

            // In the two-pass case the first pass runs with offOnly set. Its result then goes into
            // the second pass as the starting off-device list.
            List<ChangedDevice> offList = null;

            // 3a. 如果有，則以上一次搜尋的自動開關串列來搜尋停電的設備並作記錄
            if (bReSearch)
            {
                offList = InnerGetChangedDeviceList(true, null);

                // 4. 使用那些記錄搜停電設備直到沒有新的設備停電為止
                offList = InnerGetChangedDeviceList(false, offList);
            }
            else
            {
                // 3b. 沒有的話則直接搜停電設備直到沒有新的設備停電為止
                offList = InnerGetChangedDeviceList(false, null);
            }

            // 5. 回傳記錄給前端
            return new LargeJsonResult { Data = offList };
        }

        /// <summary>
        /// Builds the changed-device list from one CheckChangeInfo run. Devices on powered-off
        /// feeders are added with dir 99. For each changed feeder it adds devices that lost their
        /// connection and devices fed across from another feeder, with that feeder's color. It then
        /// applies the short-feeder marking and adds fault segments. offList seeds FeederProcess
        /// before the check.
        /// </summary>
        public List<ChangedDevice> InnerGetChangedDeviceList(bool offOnly, List<ChangedDevice> offList)
        {
            List<ChangedDevice> changedList = new List<ChangedDevice>();

            using (var connection = new NpgsqlConnection(GetConnectionString()))
            {
                connection.Open();

                FeederProcess fp = new FeederProcess(connection);

                // The off list must be set before CheckChangeInfo, which fills m_offFeeders,
                // m_onSwitches and m_shortFeederList that this method reads below.
                fp.SetOffDeviceList(offList);

                fp.CheckChangeInfo(offOnly);

                List<Record> r;

                // CheckChangeInfo 會塞停電範圍到 m_offFeeders，
                // feederProcess 裡面有取用
                if (fp.m_offFeeders.Count > 0)
                {
                    string feeder_string = "";

                    // Joins the off feeder numbers with commas for the IN list. For example,
                    // feeders 5 and 7 give "5,7".
                    for (int i = 0; i < fp.m_offFeeders.Count; i++)
                    {
                        string str_code = Convert.ToString(fp.m_offFeeders[i]);
                        feeder_string = feeder_string + str_code;

                        if (i != fp.m_offFeeders.Count - 1)
                            feeder_string = feeder_string + ",";
                    }

                    r = fp.GetRecords("select fsc, ufid, fdr1 from public.connectivity where fdr1 in (" + feeder_string + ")");
                    for (int i = 0; i < r.Count; i++)
                    {
                        Record dv = r[i];

                        ChangedDevice cdv = new ChangedDevice();
                        cdv.fsc = Convert.ToInt32(dv.values[0]);
                        cdv.ufid = Convert.ToInt32(dv.values[1]);
                        cdv.fdr1 = Convert.ToInt32(dv.values[2]);
                        // Every device whose primary feeder is off gets dir 99. Later steps skip
                        // these feeders and leave the short-feeder marking off these entries.
                        cdv.dir = 99;
                        changedList.Add(cdv);
                    }
                }

                // These are the feeders named in switch-state or GS change records. distinct on
                // both columns means one feeder can appear in several rows.
                r = fp.GetRecords("select distinct feedname, remark from public.changeinfo where pointname in ('LBS開關狀態','GS')");

                // 先塞入 LBS開關狀態 以及停電點
                // 由紅轉黑時，曾變色的部分要變回為 RGB 0,0,0
                List<string> changedFeeders = new List<string>();
                // Feeders whose remark is not detected as on are added first, and detected-on ones
                // only in the second loop. A feeder appears once, and the off ones are processed
                // before the rest.
                for (int i = 0; i < r.Count; i++)
                {
                    string feedname = Convert.ToString(r[i].values[0]);
                    string remark = Convert.ToString(r[i].values[1]);

                    if (!fp.IsDetectOn(remark) && !fp.ArrayFind(changedFeeders, feedname)) // 開關斷開
                    {
                        changedFeeders.Add(feedname);
                    }
                }
                for (int i = 0; i < r.Count; i++)
                {
                    string feedname = Convert.ToString(r[i].values[0]);
                    string remark = Convert.ToString(r[i].values[1]);

                    if (fp.IsDetectOn(remark) && !fp.ArrayFind(changedFeeders, feedname))
                    {
                        changedFeeders.Add(feedname);
                    }
                }

                // 塞入故障點(使用故障代碼)
                List<ChangedDevice> faultList = new List<ChangedDevice>();
                List<string> detectedFault = new List<string>(); // detectedFault : equipname(點位)
                List<string> faultFeeders = new List<string>(); // faultFeeders : feedname(饋線)  
                // Fault rows with an empty feeder name carry a feeder code in equipname. Each one
                // goes into both lists, and later it is searched from that feeder's breaker.
                r = fp.GetRecords("select distinct equipname from public.changeinfo where pointname = '故障區間' and feedname = ''");

                for (int i = 0; i < r.Count; i++)
                {
                    string equipname = Convert.ToString(r[i].values[0]);

                    detectedFault.Add(equipname);
                    faultFeeders.Add(equipname);
                }

                // Feeder names from fault rows are added once, unless they are empty or already
                // listed as a feeder code from the previous query.
                r = fp.GetRecords("select distinct feedname from public.changeinfo where pointname = '故障區間'");

                for (int i = 0; i < r.Count; i++)
                {
                    string feedname = Convert.ToString(r[i].values[0]);

                    if (feedname == "")
                        continue;
                    if (fp.ArrayFind(detectedFault, feedname)) // 竄入饋線編號
                        continue;

                    faultFeeders.Add(feedname);
                }

                // 找目前被設為開路的自動開關
                List<ChangedDevice> autoSwitchList = new List<ChangedDevice>();
                // Each automatic switch reported as on is looked up as a connectivity row with fsc
                // 114. Both of its feeders are added to changedFeeders, so the two sides get
                // searched again.
                for (int i = 0; i < fp.m_onSwitches.Count; i++)
                {
                    int ufid = fp.m_onSwitches[i].ufid;
                    string feedname = fp.m_onSwitches[i].fdr;
                    r = fp.GetRecords("select fdr1, fdr2, dir, n1, n2 from public.connectivity where ufid = " + ufid.ToString() + " and fsc = 114");

                    if (r.Count > 0)
                    {
                        int feeder1 = Convert.ToInt32(r[0].values[0]);
                        int feeder2 = Convert.ToInt32(r[0].values[1]);

                        string feeder_string1 = fp.CodeNumToCodeTxt(feeder1);
                        string feeder_string2 = fp.CodeNumToCodeTxt(feeder2);

                        if (!fp.ArrayFind(changedFeeders, feeder_string1))
                        {
                            changedFeeders.Add(feeder_string1); // 連兩個都記錄到 changedFeeders
                        }

                        if (!fp.ArrayFind(changedFeeders, feeder_string2))
                        {
                            changedFeeders.Add(feeder_string2);
                        }

                        // The switch takes the color of its first feeder. colors[0] throws if that
                        // feeder has no codelist row.
                        List<Record> colors = fp.GetRecords("select symcolor from public.codelist where codetxt = '" + EscapeSql(feeder_string1) + "'");

                        // 先塞入開路的自動開關，因為其不在搜到的停電串列內
                        ChangedDevice cdv = new ChangedDevice();
                        cdv.fsc = (int)FSC.SWITCH;
                        cdv.ufid = ufid;
                        cdv.fdr1 = Convert.ToInt32(r[0].values[0]);
                        // The direction comes from the connectivity row. These entries are kept
                        // separately and only copied into changedList when the switch turns out to
                        // be reachable below.
                        cdv.dir = Convert.ToInt32(r[0].values[2]);
                        cdv.clr = Convert.ToString(colors[0].values[0]);
                        autoSwitchList.Add(cdv);
                    }
                }

                // Each changed feeder with no outage is searched again from its breaker. Devices
                // of that feeder that the search did not reach are marked 99, and reachable
                // automatic switches get their stored direction and color.
                for (int i = 0; i < changedFeeders.Count; i++)
                {
                    string this_feedname = changedFeeders[i];

                    r = fp.GetRecords("select codenum, symcolor from public.codelist where codetxt = '" + EscapeSql(this_feedname) + "'");
                    int this_feeder_code = Convert.ToInt32(r[0].values[0]);
                    string this_feeder_clr = Convert.ToString(r[0].values[1]);

                    // Feeders already marked off in the first step are skipped, because all their
                    // devices already carry dir 99.
                    if (!fp.ArrayFind(fp.m_offFeeders, this_feeder_code))
                    {
                        // 找到饋線端點
                        int this_feeder_ufid = fp.BreakerUFIDFromFeederCode(this_feedname);

                        // 搜尋下游
                        fp.Process(this_feeder_ufid, null, 0, new string[] { this_feedname }, true, offOnly);

                        // 取得搜尋到的設備列表
                        List<Device> device_list = fp.GetDeviceList();

                        // 所有隸屬於該饋線端點且不是聯路的設備 --> 所有其他的點都是全黑色
                        r = fp.GetRecords("select fsc, ufid from public.connectivity where fdr1 = " + this_feeder_code.ToString());
                        // Goes through every device whose primary feeder is this one. A device
                        // counts as connected only if the new search returned it with a dir other
                        // than 99.
                        for (int j = 0; j < r.Count; j++)
                        {
                            Record rr = r[j];

                            int rr_fsc = Convert.ToInt32(rr.values[0]);
                            int rr_ufid = Convert.ToInt32(rr.values[1]);

                            bool bIsConnected = false;
                            for (int k = 0; k < device_list.Count; k++)
                            {
                                Device dv = device_list[k];
                                if (dv.fsc == rr_fsc && dv.ufid == rr_ufid &&
                                    dv.dir != 99)
                                {
                                    bIsConnected = true;
                                    break;
                                }
                            }

                            ChangedDevice cdv_ptr = null;

                            if (rr_fsc == (int)FSC.SWITCH)
                            {
                                for (int k = 0; k < autoSwitchList.Count; k++)
                                {
                                    if (rr_ufid == autoSwitchList[k].ufid)
                                    {
                                        cdv_ptr = autoSwitchList[k];
                                        break;
                                    }
                                }
                            }


                            // An unreachable device is added with dir 99. A reachable automatic
                            // switch is added with its recorded direction and color. Other
                            // reachable devices add nothing.
                            if (!bIsConnected)
                            {
                                ChangedDevice cdv = new ChangedDevice();
                                cdv.fsc = rr_fsc;
                                cdv.ufid = rr_ufid;
                                cdv.fdr1 = this_feeder_code;
                                cdv.dir = 99;
                                changedList.Add(cdv);
                            }
                            else if (cdv_ptr != null)
                            {
                                ChangedDevice cdv = new ChangedDevice();
                                cdv.fsc = rr_fsc;
                                cdv.ufid = rr_ufid;
                                cdv.fdr1 = this_feeder_code;
                                cdv.dir = cdv_ptr.dir;
                                cdv.clr = cdv_ptr.clr;
                                changedList.Add(cdv);
                            }

                        }

                        // 所有設備中有隸屬於其他饋線的 (聯路)，則保留 changedList 裡的狀態，改
                        // 為記下停電範圍 (黑+0x色)
                        for (int j = 0; j < device_list.Count; j++)
                        {
                            Device dv = device_list[j];
                            // Devices reached through this feeder but belonging to another feeder
                            // get this feeder's color. An entry already in changedList for the
                            // same fsc and ufid is updated; otherwise a new one is added. A later
                            // feeder reaching the same device overwrites the values.
                            if (dv.fdr1 != 0 && dv.fdr1 != this_feeder_code)
                            {
                                // device_list 內有自動開關
                                ChangedDevice cdv = null;
                                for (int k = 0; k < changedList.Count; k++)
                                {
                                    if (changedList[k].fsc == dv.fsc &&
                                        changedList[k].ufid == dv.ufid)
                                    {
                                        changedList[k].dir = dv.dir;
                                        changedList[k].clr = this_feeder_clr;
                                        cdv = changedList[k];
                                        break;
                                    }
                                }
                                if (cdv == null)
                                {
                                    cdv = new ChangedDevice();
                                    changedList.Add(cdv);
                                }

                                cdv.fsc = dv.fsc;
                                cdv.ufid = dv.ufid;
                                cdv.fdr1 = dv.fdr1;
                                cdv.dir = dv.dir;
                                cdv.clr = this_feeder_clr;

                                // An open ordinary switch reached across feeders is shown black
                                // instead of in the feeder color. Open automatic switches keep the
                                // feeder color.
                                if (dv.fsc == (int)FSC.SWITCH && dv.ostatus == 0)
                                {
                                    bool bAutoSwitch = false;
                                    for (int k = 0; k < autoSwitchList.Count; k++)
                                    {
                                        if (dv.ufid == autoSwitchList[k].ufid)
                                        {
                                            bAutoSwitch = true;
                                            break;
                                        }
                                    }
                                    if (!bAutoSwitch)
                                        cdv.clr = "#000000";
                                }
                            }
                        }
                    }
                }

                // feederProcess 裡面有設定
                if (fp.m_shortFeederList.Count > 0)
                {
                    // 短路轉供變成黃色
                    for (int i = 0; i < changedList.Count; i++)
                    {
                        // Entries not marked 99 whose primary feeder is in the short list are
                        // changed to dir -2.
                        if (changedList[i].dir != 99 && fp.ArrayFind(fp.m_shortFeederList, changedList[i].fdr1))
                            changedList[i].dir = -2;
                    }
                }

                // For each fault feeder, this collects the fault-interval switches and searches
                // from the first one, limited to that feeder. Everything collected goes into
                // faultList.
                for (int i = 0; i < faultFeeders.Count; i++)
                {
                    string devicename = faultFeeders[i];

                    // 搜尋由 table 裡的設備串列 faultList (0);
                    // 也許包含最上游的自動開關
                    r = fp.GetRecords("select equipname, almlevel from public.changeinfo where pointname = '故障區間' and feedname = '" + EscapeSql(devicename) + "'");

                    List<int> IDList = new List<int>();

                    for (int j = 0; j < r.Count; j++)
                    {
                        string equipname = Convert.ToString(r[j].values[0]);
                        string almlevel = Convert.ToString(r[j].values[1]);

                        // Each equipment name is resolved to a switch ufid. Rows at alarm level
                        // AL2 go to the front, so one of them becomes the search start.
                        int ufid = fp.EquipNameToSwitchID(equipname);

                        if (almlevel == "AL2")
                        {
                            IDList.Insert(0, ufid);
                        }
                        else IDList.Add(ufid);
                    }

                    // For a fault given only as a feeder code, the feeder's breaker is put first,
                    // so the search starts at the top of the feeder.
                    if (fp.ArrayFind(detectedFault, devicename))
                    {
                        IDList.Insert(0, fp.BreakerUFIDFromFeederCode(devicename));
                    }

                    string[] searchLimit = { devicename };
                    // IDList[0] throws when a fault feeder has no fault rows and is not a bare
                    // feeder code. The search passes false for the fifth argument, unlike the
                    // other searches in this controller.
                    Device dv_new = fp.Process(IDList[0], null, 1, searchLimit, false, false);

                    CollectBrokenDevices(fp, dv_new, IDList, faultList);
                }

                // The count is taken before merging, so fault entries are only compared with
                // entries from the earlier steps. Fault entries added in this loop are not
                // compared with one another.
                int new_cnt = changedList.Count;

                for (int i = 0; i < faultList.Count; i++)
                {
                    ChangedDevice cdv2 = faultList[i];

                    bool bExist = false;
                    // A fault device already in the list keeps its other fields but gets dir -1.
                    // Otherwise the fault entry, which already has dir -1, is added.
                    for (int j = 0; j < new_cnt; j++)
                    {
                        ChangedDevice cdv1 = changedList[j];
                        if (cdv1.fsc == cdv2.fsc &&
                            cdv1.ufid == cdv2.ufid)
                        {
                            cdv1.dir = -1;
                            bExist = true;
                            break;
                        }
                    }
                    if (!bExist)
                        changedList.Add(cdv2);
                }


                connection.Close();
                return changedList;
            }
        }
    }
}
