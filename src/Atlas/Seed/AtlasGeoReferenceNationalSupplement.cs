/*
 * Builds seed rows of geo-reference targets: one for each listed country whose code is not in the
 * caller's covered set, plus a final Limassol row that is always produced. BuildRows is a lazy
 * iterator, so each coverage check runs only as the caller enumerates. Each accepted entry goes to
 * Row, which builds the entity and advances a priority counter passed by reference. The emitted
 * rows therefore get consecutive priorities starting at startPriority, in list order, and skipped
 * countries use no number. Every row carries the caller's timestamp, is active and has the
 * triangulation bootstrap source kind.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Seed;

/// <summary>
/// Supplemental anchors for sovereign states absent from the already covered countries.
/// </summary>
internal static class AtlasGeoReferenceNationalSupplement
{
    /// <summary>
    /// Because this uses yield return, nothing runs until enumeration starts. Each new enumeration
    /// restarts the counter at startPriority and calls Guid.NewGuid again. Enumerating the result
    /// twice therefore yields rows with the same priorities but different Ids, so materialize it
    /// once if the Ids must stay the same between uses.
    /// </summary>
    internal static IEnumerable<AtlasGeoReferenceTargetEntity> BuildRows(
        DateTime now,
        IReadOnlySet<string> coveredCountries,
        int startPriority)
    {
        // This local counter is handed to Row by reference. Row stores the current value as the
        // row's priority and then increments it, so the counter only advances when a row is
        // actually yielded.
        var priority = startPriority;

  // Each check uses the comparer of the supplied set, so these codes, written as uppercase
  // two-letter strings, match only entries that comparer treats as equal. Example: with
  // startPriority 10, "AD" covered and "BB" not, Andorra is skipped, Bridgetown gets priority 10
  // and the next uncovered entry gets 11.
  if (!coveredCountries.Contains("AD"))
  yield return Row(now, ref priority, "Andorra la Vella", "AD", "194.158.64.52", 42.5063, 1.5218, "www.nic.ad", 6752);
  if (!coveredCountries.Contains("BB"))
  yield return Row(now, ref priority, "Bridgetown", "BB", "132.145.100.246", 13.1939, -59.5432, "www.gov.bb", 31898);
  if (!coveredCountries.Contains("BI"))
  yield return Row(now, ref priority, "Gitega", "BI", "196.2.12.78", -3.4264, 29.9308, "www.nic.bi", 25429);
  if (!coveredCountries.Contains("BJ"))
  yield return Row(now, ref priority, "Cotonou", "BJ", "164.160.143.67", 6.3703, 2.3912, "www.nic.bj", 328098);
  if (!coveredCountries.Contains("BN"))
  yield return Row(now, ref priority, "Bandar Seri Begawan", "BN", "103.4.188.110", 4.9031, 114.9398, "www.gov.bn", 131467);
  if (!coveredCountries.Contains("BS"))
  yield return Row(now, ref priority, "Nassau", "BS", "65.75.64.73", 25.0443, -77.3504, "www.nic.bs", 15146);
  if (!coveredCountries.Contains("BT"))
  yield return Row(now, ref priority, "Thimphu", "BT", "202.144.128.201", 27.4728, 89.6390, "www.nic.bt", 18024);
  if (!coveredCountries.Contains("BW"))
  yield return Row(now, ref priority, "Gaborone", "BW", "196.216.163.23", -24.6282, 25.9231, "www.gov.bw", 37051);
  if (!coveredCountries.Contains("BZ"))
  yield return Row(now, ref priority, "Belmopan", "BZ", "104.208.244.85", 17.2510, -88.7590, "www.gov.bz", 8075);
  if (!coveredCountries.Contains("CD"))
  yield return Row(now, ref priority, "Kinshasa", "CD", "154.72.55.17", -4.4419, 15.2663, "www.nic.cd", 328442);
  if (!coveredCountries.Contains("CF"))
  yield return Row(now, ref priority, "Bangui", "CF", "88.198.132.97", 4.3947, 18.5582, "www.nic.cf", 24940);
  if (!coveredCountries.Contains("CG"))
  yield return Row(now, ref priority, "Brazzaville", "CG", "213.186.33.3", -4.2634, 15.2429, "www.nic.cg", 16276);
  if (!coveredCountries.Contains("CI"))
  yield return Row(now, ref priority, "Abidjan", "CI", "196.49.0.87", 5.3600, -4.0083, "www.nic.ci", 329666);
  if (!coveredCountries.Contains("CV"))
  yield return Row(now, ref priority, "Praia", "CV", "41.221.194.234", 14.9331, -23.5133, "www.gov.cv", 37517);
  // Nicosia is emitted only when "CY" is not covered. The Limassol row at the end of the method
  // then adds a second "CY" target. When "CY" is covered, Limassol is the only "CY" target.
  if (!coveredCountries.Contains("CY"))
  yield return Row(now, ref priority, "Nicosia", "CY", "13.107.246.62", 35.1856, 33.3823, "www.gov.cy", 8075);
  if (!coveredCountries.Contains("DM"))
  yield return Row(now, ref priority, "Roseau", "DM", "199.127.196.39", 15.3010, -61.3881, "www.nic.dm", 40945);
  if (!coveredCountries.Contains("DZ"))
  yield return Row(now, ref priority, "Algiers", "DZ", "193.194.90.44", 36.7538, 3.0588, "www.nic.dz", 3208);
  if (!coveredCountries.Contains("EG"))
  yield return Row(now, ref priority, "Cairo", "EG", "193.227.0.80", 30.0444, 31.2357, "www.nic.eg", 2561);
  if (!coveredCountries.Contains("GD"))
  yield return Row(now, ref priority, "St. George's", "GD", "185.33.180.158", 12.0561, -61.7486, "www.nic.gd", 196763);
  if (!coveredCountries.Contains("GM"))
  yield return Row(now, ref priority, "Banjul", "GM", "194.63.250.217", 13.4549, -16.5790, "www.nic.gm", 12996);
  if (!coveredCountries.Contains("GN"))
  yield return Row(now, ref priority, "Conakry", "GN", "35.215.107.76", 9.6412, -13.5784, "www.nic.gn", 43515);
  if (!coveredCountries.Contains("GQ"))
  yield return Row(now, ref priority, "Malabo", "GQ", "88.198.132.97", 3.7504, 8.7371, "www.nic.gq", 24940);
  if (!coveredCountries.Contains("GW"))
  yield return Row(now, ref priority, "Bissau", "GW", "109.71.40.105", 11.8636, -15.5977, "www.nic.gw", 24768);
  if (!coveredCountries.Contains("HT"))
  yield return Row(now, ref priority, "Port-au-Prince", "HT", "162.210.99.100", 18.5944, -72.3074, "www.nic.ht", 14555);
  if (!coveredCountries.Contains("JM"))
  yield return Row(now, ref priority, "Kingston", "JM", "196.3.190.34", 17.9970, -76.7936, "www.gov.jm", 22306);
  if (!coveredCountries.Contains("LI"))
  yield return Row(now, ref priority, "Vaduz", "LI", "130.59.31.80", 47.1410, 9.5209, "www.nic.li", 559);
  if (!coveredCountries.Contains("LS"))
  yield return Row(now, ref priority, "Maseru", "LS", "72.52.176.203", -29.3151, 27.4869, "www.nic.ls", 32244);
  if (!coveredCountries.Contains("LY"))
  yield return Row(now, ref priority, "Tripoli", "LY", "62.240.36.36", 32.8872, 13.1913, "www.nic.ly", 21003);
  if (!coveredCountries.Contains("MA"))
  yield return Row(now, ref priority, "Casablanca", "MA", "81.192.171.119", 33.5731, -7.5898, "www.nic.ma", 6713);
  if (!coveredCountries.Contains("ME"))
  yield return Row(now, ref priority, "Podgorica", "ME", "185.132.160.21", 42.4304, 19.2594, "www.gov.me", 203506);
  if (!coveredCountries.Contains("MG"))
  yield return Row(now, ref priority, "Antananarivo", "MG", "196.43.214.150", -18.8792, 47.5079, "www.nic.mg", 37327);
  if (!coveredCountries.Contains("ML"))
  yield return Row(now, ref priority, "Bamako", "ML", "185.17.238.95", 12.6392, -8.0029, "www.nic.ml", 39122);
  if (!coveredCountries.Contains("MO"))
  yield return Row(now, ref priority, "Macau", "MO", "170.33.13.81", 22.1987, 113.5439, "www.gov.mo", 134963);
  if (!coveredCountries.Contains("MR"))
  yield return Row(now, ref priority, "Nouakchott", "MR", "82.151.64.81", 18.0735, -15.9582, "www.nic.mr", 29544);
  if (!coveredCountries.Contains("MT"))
  yield return Row(now, ref priority, "Valletta", "MT", "193.188.46.34", 35.8989, 14.5146, "www.nic.mt", 12046);
  if (!coveredCountries.Contains("MW"))
  yield return Row(now, ref priority, "Lilongwe", "MW", "41.87.2.157", -13.9626, 33.7741, "www.nic.mw", 36969);
  if (!coveredCountries.Contains("NA"))
  yield return Row(now, ref priority, "Windhoek", "NA", "154.0.193.162", -22.5609, 17.0658, "www.gov.na", 22735);
  if (!coveredCountries.Contains("OM"))
  yield return Row(now, ref priority, "Muscat", "OM", "151.104.135.165", 23.5880, 58.3829, "www.gov.om", 54253);
  if (!coveredCountries.Contains("PG"))
  yield return Row(now, ref priority, "Port Moresby", "PG", "185.17.237.220", -9.4438, 147.1803, "www.nic.pg", 61025);
  if (!coveredCountries.Contains("PY"))
  yield return Row(now, ref priority, "Asuncion", "PY", "200.10.228.131", -25.2637, -57.5759, "www.nic.py", 27733);
  if (!coveredCountries.Contains("QA"))
  yield return Row(now, ref priority, "Doha", "QA", "212.77.220.157", 25.2854, 51.5310, "www.gov.qa", 8781);
  if (!coveredCountries.Contains("RW"))
  yield return Row(now, ref priority, "Kigali", "RW", "197.243.14.86", -1.9403, 29.8739, "www.gov.rw", 37228);
  if (!coveredCountries.Contains("SD"))
  yield return Row(now, ref priority, "Khartoum", "SD", "69.163.194.41", 15.5007, 32.5599, "www.sd", 26347);
  if (!coveredCountries.Contains("SM"))
  yield return Row(now, ref priority, "San Marino", "SM", "194.183.95.75", 43.9424, 12.4578, "www.nic.sm", 15433);
  if (!coveredCountries.Contains("SN"))
  yield return Row(now, ref priority, "Dakar", "SN", "196.1.95.248", 14.7167, -17.4677, "www.nic.sn", 329407);
  if (!coveredCountries.Contains("SO"))
  yield return Row(now, ref priority, "Mogadishu", "SO", "69.48.153.212", 2.0469, 45.3182, "www.nic.so", 55293);
  if (!coveredCountries.Contains("ST"))
  yield return Row(now, ref priority, "Sao Tome", "ST", "197.159.191.53", 0.3365, 6.7273, "www.gov.st", 328191);
  if (!coveredCountries.Contains("SZ"))
  yield return Row(now, ref priority, "Mbabane", "SZ", "102.23.132.19", -26.3054, 31.1367, "www.gov.sz", 19711);
  if (!coveredCountries.Contains("TD"))
  yield return Row(now, ref priority, "N'Djamena", "TD", "149.104.28.151", 12.1348, 15.0557, "www.td", 139659);
  if (!coveredCountries.Contains("TG"))
  yield return Row(now, ref priority, "Lome", "TG", "216.108.226.76", 6.1256, 1.2254, "www.nic.tg", 26277);
  if (!coveredCountries.Contains("TN"))
  yield return Row(now, ref priority, "Tunis", "TN", "193.95.68.32", 36.8065, 10.1815, "www.nic.tn", 31245);
  if (!coveredCountries.Contains("TO"))
  yield return Row(now, ref priority, "Nuku'alofa", "TO", "66.33.216.79", -21.1793, -175.2049, "www.nic.to", 26347);
  if (!coveredCountries.Contains("VC"))
  yield return Row(now, ref priority, "Kingstown", "VC", "34.231.238.111", 13.1600, -61.2248, "www.nic.vc", 14618);
  if (!coveredCountries.Contains("VU"))
  yield return Row(now, ref priority, "Port Vila", "VU", "103.7.197.139", -17.7333, 168.3273, "www.gov.vu", 132228);
  // The checks run in ascending country-code order from AD to WS, so among uncovered countries an
  // earlier code always receives the lower priority. Inserting a new entry mid-list shifts the
  // priority of every uncovered entry after it by one.
  if (!coveredCountries.Contains("WS"))
  yield return Row(now, ref priority, "Apia", "WS", "64.70.19.170", -13.8506, -171.7514, "www.nic.ws", 3561);

  // Unlike every entry above, this row has no coverage check, so it is always the last row
  // produced. Its priority is startPriority plus the number of uncovered countries above. Example:
  // if every listed country is covered, Limassol is the only row and gets startPriority itself.
  yield return Row(now, ref priority, "Limassol", "CY", "217.27.39.210", 34.6841, 33.0379, "l0.asr-bras2.llhq.prime-tel.net", 16229);
 }

 /// <summary>
 /// Builds one entity from the given values and gives it a new random Id, the shared timestamp as
 /// its creation time, active status and the triangulation bootstrap source kind. The host string
 /// fills both Name and Hostname. Priority takes the counter's current value and post-increments
 /// it, so the next call in BuildRows sees the following number.
 /// </summary>
 private static AtlasGeoReferenceTargetEntity Row(
 DateTime now,
 ref int priority,
 string city,
 string countryCode,
 string ipv4,
 double lat,
 double lon,
 string host,
 int asn) =>
  new()
  {
  Id = Guid.NewGuid(),
  Name = host,
            SourceKind = AtlasGeoReferenceSourceKind.TriangulationBootstrap,
            Hostname = host,
            Ipv4 = ipv4,
            Latitude = lat,
            Longitude = lon,
            City = city,
  CountryCode = countryCode,
            Asn = asn,
            Priority = priority++,
   IsActive = true,
   CreatedAtUtc = now,
 };
}
