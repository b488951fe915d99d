/*
 * Turns Plant data link rows into per-port tag, size and unit entries for one owner object, and
 * converts nominal size text into inches. MatchPortsToRecords reads three row lists through
 * ResolvePortRows, ResolveAcPpSlotRows and ResolveRelatedRows, each built by ReadPortRow and
 * ordered by SortRows. It assigns one list's rows to ports in four passes that share a used flag
 * per row, then FillFromRows tops up gaps from the slot and related lists. Exceptions from data
 * link calls are caught and become empty lists, null rows or an empty map. ParseSize stands apart,
 * combining TryParseNumber, unit markers and RoundToNearestPlantSize.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.ProjectManager;

namespace Licensing
{
    /// <summary>
    /// Matches the project's data link records to equipment ports and parses
    /// nominal sizes.
    /// </summary>
    internal static class PortMatcher
    {
        /// <summary>
        /// One data link row reduced to what the matching passes compare. Position, port name and
        /// sequence pick the port, while tag, size and unit are copied into the NozzleTag.
        /// </summary>
        private sealed class PortRecord
        {
            public int RowId { get; set; }
            /// <summary>
            /// Position in the list at read time, set by the resolver; SortRows falls back to it so
            /// rows with equal or missing sequences keep their read order.
            /// </summary>
            public int Order { get; set; }
            /// <summary>
            /// Index used for ordering and for sequence matching; zero or less means the row has
            /// none, and SortRows puts such rows after all indexed ones.
            /// </summary>
            public int Sequence { get; set; }
            public string PortName { get; set; }
            public string Tag { get; set; }
            public string RawNominalSize { get; set; }
            public string NominalUnit { get; set; }
            /// <summary>
            /// Null unless all three coordinates were found and parsed; only rows with a value take
            /// part in position matching.
            /// </summary>
            public Point3d? Position { get; set; }
        }

        // Look up the DataLinks manager for the active project's data part,
        // returning null if anything is missing.
        public static DataLinksManager GetDataLinksManager()
        {
            try
            {
                PlantProject plantProject = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
                if (plantProject == null || plantProject.ProjectParts == null)
                {
                    return null;
                }

                // The part name comes from ac(); a null part and any exception raised by the
                // lookup both end in a null manager, so callers only need a null check.
                Project processDataProject = plantProject.ProjectParts[Localization.Messages.ac()];
                if (processDataProject == null)
                {
                    return null;
                }

                return processDataProject.DataLinksManager;
            }
            catch
            {
                return null;
            }
        }

        // Build the map from port index (0-based collection position) -> nozzle label info
        // for the given owner, or an empty map when nothing can be resolved.
        // Candidates are the owner's own and related rows, else its numbered slot rows,
        // else its related table rows; ports are matched by position, name, sequence and
        // finally in collection order. Gaps are then filled from the slot and related rows.
        public static Dictionary<int, NozzleTag> MatchPortsToRecords(
            DataLinksManager manager,
            ObjectId ownerObjectId,
            PortCollection ports)
        {
            Dictionary<int, NozzleTag> map = new Dictionary<int, NozzleTag>();

            // Bad input gives an empty map rather than null, so callers can enumerate the result
            // without a check.
            if (manager == null || ownerObjectId.IsNull || ports == null || ports.Count == 0)
            {
                return map;
            }

            try
            {
                // All three lists are read even though only one becomes the candidate list,
                // because the slot and related lists also feed FillFromRows at the end.
                List<PortRecord> directRows = ResolvePortRows(manager, ownerObjectId);
                List<PortRecord> slotRows = ResolveAcPpSlotRows(manager, ownerObjectId, ports.Count);
                List<PortRecord> relatedRows = ResolveRelatedRows(manager, ownerObjectId);

                // Direct rows win whenever there is at least one. ResolvePortRows adds the owner's
                // own row whenever it can be read, so slot rows become candidates only when that
                // row and its related rows are all missing, and related rows only when slot rows
                // are missing too.
                List<PortRecord> candidates = directRows.Count > 0 ? directRows : slotRows;
                if (candidates.Count == 0)
                {
                    candidates = relatedRows;
                }

                if (candidates.Count == 0)
                {
                    return map;
                }

                // Copying the collection gives each port a stable 0-based index, which is the key
                // used in the map and in sequence matching.
                List<Port> ordered = new List<Port>();
                foreach (Port port in ports)
                {
                    ordered.Add(port);
                }

                // Shared by all four passes: a row claimed in one pass is skipped by every later
                // pass, so each candidate row is given to at most one port.
                bool[] used = new bool[candidates.Count];

                // Pass 1 is greedy in port order: an earlier port takes its nearest row within
                // range even when a later port lies closer to that same row.
                for (int portIndex = 0; portIndex < ordered.Count; portIndex++)
                {
                    int match = FindPortMatchByPosition(ordered[portIndex], candidates, used);
                    if (match >= 0)
                    {
                        CommitMatch(map, portIndex, candidates[match], used, match);
                    }
                }

                // Pass 2 only uses names that pick out exactly one unused row.
                for (int portIndex = 0; portIndex < ordered.Count; portIndex++)
                {
                    if (map.ContainsKey(portIndex))
                    {
                        continue;
                    }

                    int match = FindPortMatchByName(ordered[portIndex], candidates, used);
                    if (match >= 0)
                    {
                        CommitMatch(map, portIndex, candidates[match], used, match);
                    }
                }

                // Pass 3 pairs ports with indexed rows. With rows numbered 0, 1 and 2, port 0
                // takes Sequence 1 and port 1 takes Sequence 2. Port 2 finds Sequence 3 missing
                // and Sequence 2 used, so it is left for pass 4, which hands it the Sequence 0
                // row.
                for (int portIndex = 0; portIndex < ordered.Count; portIndex++)
                {
                    if (map.ContainsKey(portIndex))
                    {
                        continue;
                    }

                    int match = FindPortMatchBySequence(portIndex, candidates, used);
                    if (match >= 0)
                    {
                        CommitMatch(map, portIndex, candidates[match], used, match);
                    }
                }

                // Pass 4 pairs the remaining ports and rows in ascending order. The cursor never
                // moves back, and once rows run out the remaining ports stay unmapped. For
                // example, if port 1 already holds row B, ports 0 and 2 take rows A and C.
                int candidateCursor = 0;
                for (int portIndex = 0; portIndex < ordered.Count; portIndex++)
                {
                    if (map.ContainsKey(portIndex))
                    {
                        continue;
                    }

                    while (candidateCursor < candidates.Count && used[candidateCursor])
                    {
                        candidateCursor++;
                    }

                    if (candidateCursor >= candidates.Count)
                    {
                        break;
                    }

                    CommitMatch(map, portIndex, candidates[candidateCursor], used, candidateCursor);
                    candidateCursor++;
                }

                // Slot rows are consulted before related rows, so when both could fill a field the
                // slot value is kept; fields that already hold a meaningful value are not
                // overwritten.
                FillFromRows(map, ordered, slotRows);
                FillFromRows(map, ordered, relatedRows);
            }
            catch
            {
                // Any failure discards the partial map, so the caller sees either a complete
                // result or none.
                map.Clear();
            }

            return map;
        }

        /// <summary>
        /// Parses a nominal size and its unit into inches (snapped to a standard size)
        /// and display text. Both stay empty/zero when nothing can be parsed; values
        /// above 60 without a recognised unit are taken as millimetres.
        /// </summary>
        public static NominalSize ParseSize(string tag, string unit)
        {
            NominalSize result = new NominalSize();
            result.DisplayText = string.Empty;
            result.Inches = 0d;

            if (string.IsNullOrWhiteSpace(tag))
            {
                return result;
            }

            string trimmedTag = tag.Trim();
            string trimmedUnit = string.IsNullOrWhiteSpace(unit) ? string.Empty : unit.Trim();
            // The tag and unit are joined so a unit word is found whether it was typed in the tag
            // or in the unit field.
            string combined = trimmedTag + Localization.Messages.P() + trimmedUnit;

            double value;
            // Unparsable, zero and negative values stop here with the empty result.
            if (!TryParseNumber(trimmedTag, out value) || value <= 0d)
            {
                return result;
            }

            // Metric markers are tested first, so text carrying both a metric and an inch marker
            // is treated as millimetres. A tag that starts with the text from aE() also counts as
            // metric.
            bool unitSaysMetric = combined.IndexOf(Localization.Messages.aD(), System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  combined.IndexOf(Localization.Messages.ad(), System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  trimmedTag.StartsWith(Localization.Messages.aE(), System.StringComparison.OrdinalIgnoreCase);
            bool unitSaysInch = combined.IndexOf(Localization.Messages.ae(), System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                combined.IndexOf(Localization.Messages.aF(), System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                trimmedTag.IndexOf('"') >= 0 ||
                                string.Equals(trimmedUnit, Localization.Messages.V(), System.StringComparison.OrdinalIgnoreCase);

            if (unitSaysMetric)
            {
                // Example: 50 with a metric marker gives 50 / 25.4 = 1.9685, which lies 0.0315
                // from 2.0 and within the 0.08 tolerance, so Inches becomes 2.0.
                result.Inches = RoundToNearestPlantSize(value / 25.4);
                result.DisplayText = FormatNumber(value) + Localization.Messages.af();
                return result;
            }

            // Without any marker, values up to and including 60 are taken as inches: 8 stays 8.0,
            // while 150 falls through to the millimetre branch below.
            if (unitSaysInch || value <= 60d)
            {
                result.Inches = RoundToNearestPlantSize(value);
                result.DisplayText = FormatTagWithUnit(trimmedTag, value);
                return result;
            }

            // Example: 150 gives 150 / 25.4 = 5.906. The nearest size, 6.0, is 0.094 away, within
            // the tolerance of 5.906 × 0.04 = 0.236, so Inches becomes 6.0.
            result.Inches = RoundToNearestPlantSize(value / 25.4);
            result.DisplayText = FormatNumber(value) + Localization.Messages.af();
            return result;
        }

        // The owner's own row followed by its related rows, ordered by their index
        // column when present, otherwise in the order they were read.
        private static List<PortRecord> ResolvePortRows(DataLinksManager manager, ObjectId rowObjectId)
        {
            List<PortRecord> rows = new List<PortRecord>();

            try
            {
                // A negative row id means the owner has no data link row; the empty list then
                // sends MatchPortsToRecords on to the slot rows.
                int ownerRowId = manager.FindAcPpRowId(rowObjectId);
                if (ownerRowId < 0)
                {
                    return rows;
                }

                // Tracks row ids already added, so the owner row and any id listed twice among the
                // related ids appear only once.
                HashSet<int> seen = new HashSet<int>();

                // The owner's own row comes first.
                PortRecord own = ReadPortRow(manager, ownerRowId, true);
                if (own != null)
                {
                    // Forcing a missing index to 1 keeps the own row among the indexed rows, so
                    // SortRows places it before unindexed rows and pass 3 can pair it with port 0.
                    own.Order = rows.Count;
                    if (own.Sequence <= 0)
                    {
                        own.Sequence = 1;
                    }

                    // A blank name gets the fixed text from aG(), which gives the own row a value
                    // that name matching can compare with a port's name.
                    if (string.IsNullOrWhiteSpace(own.PortName))
                    {
                        own.PortName = Localization.Messages.aG();
                    }

                    rows.Add(own);
                    seen.Add(ownerRowId);
                }

                System.Collections.IEnumerable relatedIds = null;
                // A failure here is ignored, and the own row is then returned on its own.
                try
                {
                    relatedIds = manager.GetRelatedRowIds(Localization.Messages.ag(), Localization.Messages.aH(), ownerRowId, Localization.Messages.ah());
                }
                catch
                {
                }

                if (relatedIds == null)
                {
                    SortRows(rows);
                    return rows;
                }

                foreach (object item in relatedIds)
                {
                    int rowId;
                    try
                    {
                        // Ids arrive as objects; anything that cannot be converted to an int,
                        // including out-of-range numbers, is skipped rather than aborting the
                        // list.
                        rowId = System.Convert.ToInt32(item, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        continue;
                    }

                    if (rowId < 0 || seen.Contains(rowId))
                    {
                        continue;
                    }

                    PortRecord row = ReadPortRow(manager, rowId, false);
                    if (row == null)
                    {
                        continue;
                    }

                    // Order is set before sorting, so it records the read position that SortRows
                    // uses as a tie-breaker.
                    row.Order = rows.Count;

                    // A row whose index column was empty takes the number from its
                    // port name; without either, it keeps the order it was read in.
                    if (row.Sequence <= 0)
                    {
                        row.Sequence = ParsePortNameNumber(row.PortName);
                    }

                    rows.Add(row);
                    seen.Add(rowId);
                }
            }
            catch
            {
            }

            // Reached after both normal completion and a caught failure, so rows collected before
            // an exception are still sorted and returned.
            SortRows(rows);
            return rows;
        }

        // The rows of a second related table of the owner, ordered like ResolvePortRows.
        private static List<PortRecord> ResolveRelatedRows(DataLinksManager manager, ObjectId rowObjectId)
        {
            List<PortRecord> rows = new List<PortRecord>();

            try
            {
                // Unlike ResolvePortRows, the owner's own row is only used to find the related ids
                // and is not added to the list.
                int ownerRowId = manager.FindAcPpRowId(rowObjectId);
                if (ownerRowId < 0)
                {
                    return rows;
                }

                System.Collections.IEnumerable relatedIds = null;
                try
                {
                    // Same lookup as in ResolvePortRows but with the arguments from aI(), ai() and
                    // aJ(); a failure leaves the list empty.
                    relatedIds = manager.GetRelatedRowIds(Localization.Messages.aI(), Localization.Messages.ai(), ownerRowId, Localization.Messages.aJ());
                }
                catch
                {
                }

                if (relatedIds == null)
                {
                    return rows;
                }

                HashSet<int> seen = new HashSet<int>();
                foreach (object item in relatedIds)
                {
                    int rowId;
                    try
                    {
                        rowId = System.Convert.ToInt32(item, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        continue;
                    }

                    if (rowId < 0 || seen.Contains(rowId))
                    {
                        continue;
                    }

                    PortRecord row = ReadPortRow(manager, rowId, false);
                    if (row == null)
                    {
                        continue;
                    }

                    row.Order = rows.Count;
                    // Rows without an index fall back to the number in their port name. With
                    // neither, Sequence stays at or below zero and the row sorts after indexed
                    // rows in read order.
                    if (row.Sequence <= 0)
                    {
                        row.Sequence = ParsePortNameNumber(row.PortName);
                    }

                    rows.Add(row);
                    seen.Add(rowId);
                }
            }
            catch
            {
            }

            SortRows(rows);
            return rows;
        }

        // Collect the rows reached through the owner's numbered AcPp object ids
        // (1 .. count + 2); a row without an index takes its slot number.
        private static List<PortRecord> ResolveAcPpSlotRows(DataLinksManager manager, ObjectId rowObjectId, int count)
        {
            List<PortRecord> rows = new List<PortRecord>();
            HashSet<int> seen = new HashSet<int>();

            // Probes two slots beyond the port count, so with 4 ports slots 1 to 6 are tried;
            // slots without a row give a negative id and are skipped.
            for (int slot = 1; slot <= count + 2; slot++)
            {
                // The try sits inside the loop, so a slot that throws is skipped and later slots
                // are still probed.
                try
                {
                    int rowId = manager.FindAcPpRowId(manager.MakeAcPpObjectId(rowObjectId, slot));
                    // When two slots lead to the same row, the lower slot keeps it, along with its
                    // slot number.
                    if (rowId < 0 || seen.Contains(rowId))
                    {
                        continue;
                    }

                    PortRecord row = ReadPortRow(manager, rowId, false);
                    if (row == null)
                    {
                        continue;
                    }

                    row.Order = rows.Count;
                    if (row.Sequence <= 0)
                    {
                        // Example: an unindexed row found at slot 3 gets Sequence 3, which pass 3
                        // pairs with port index 2.
                        row.Sequence = slot;
                    }

                    rows.Add(row);
                    seen.Add(rowId);
                }
                catch
                {
                }
            }

            SortRows(rows);
            return rows;
        }

        // Read all properties of a row, keyed by their normalized names, into a record.
        // The first non-empty value of a key wins.
        private static PortRecord ReadPortRow(DataLinksManager manager, int rowId, bool isOwnRow)
        {
            try
            {
                List<KeyValuePair<string, string>> props = manager.GetAllProperties(rowId, true);
                // A row without properties yields null, which every resolver treats as a row to
                // skip.
                if (props == null || props.Count == 0)
                {
                    return null;
                }

                // Keys are compared ignoring case after NormalizeKey, so names that differ only in
                // case, spaces or punctuation, such as Port Name and port_name, share one entry.
                Dictionary<string, string> map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string> entry in props)
                {
                    string key = NormalizeKey(entry.Key);
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }

                    // A later value replaces an earlier one only when the earlier one was blank;
                    // values are trimmed, and null becomes empty.
                    if (!map.ContainsKey(key) || string.IsNullOrWhiteSpace(map[key]))
                    {
                        map[key] = entry.Value == null ? string.Empty : entry.Value.Trim();
                    }
                }

                PortRecord row = new PortRecord();
                row.RowId = rowId;
                // LookupInt parses only the first non-blank value among these keys. If that value
                // is not an integer the result is 0, meaning no index, even when a later key holds
                // a number.
                row.Sequence = LookupInt(map,
                    Localization.Messages.aj(),
                    Localization.Messages.aK(),
                    Localization.Messages.ak(),
                    Localization.Messages.aL(),
                    Localization.Messages.al(),
                    Localization.Messages.aM());
                row.PortName = LookupText(map, Localization.Messages.am(), Localization.Messages.aN(), Localization.Messages.an(), Localization.Messages.aO());
                // The own row and other rows are searched with different key sets.
                row.Tag = ExtractNominalTag(map, isOwnRow);
                row.RawNominalSize = LookupText(map,
                    Localization.Messages.ao(),
                    Localization.Messages.aP(),
                    Localization.Messages.ap(),
                    Localization.Messages.aQ(),
                    Localization.Messages.aq(),
                    Localization.Messages.aR(),
                    Localization.Messages.ar());
                row.NominalUnit = LookupText(map, Localization.Messages.aS(), Localization.Messages.@as(), Localization.Messages.aT(), Localization.Messages.at());

                Point3d position;
                // Position stays null unless all three coordinates parse, so partial coordinates
                // never take part in position matching.
                if (TryExtractPosition(map, out position))
                {
                    row.Position = position;
                }

                return row;
            }
            catch
            {
                // Any exception while reading the row counts the same as a missing row.
                return null;
            }
        }

        // Pick the tag text of a row. Purely numeric values only serve as a fallback;
        // other rows than the owner's own row are searched with more keys.
        private static string ExtractNominalTag(Dictionary<string, string> map, bool isOwnRow)
        {
            // The own row is searched with nine keys and other rows with eighteen. Keys are tried
            // in array order and the first acceptable value wins, so reordering them changes which
            // tag is chosen.
            string[] primaryKeys = isOwnRow
                ? new string[]
                {
                    Localization.Messages.aU(),
                    Localization.Messages.aW(),
                    Localization.Messages.aw(),
                    Localization.Messages.ay(),
                    Localization.Messages.aZ(),
                    Localization.Messages.BA(),
                    Localization.Messages.Ba(),
                    Localization.Messages.aY(),
                    Localization.Messages.BC()
                }
                : new string[]
                {
                    Localization.Messages.aU(),
                    Localization.Messages.au(),
                    Localization.Messages.aV(),
                    Localization.Messages.av(),
                    Localization.Messages.aW(),
                    Localization.Messages.aw(),
                    Localization.Messages.aX(),
                    Localization.Messages.ax(),
                    Localization.Messages.aY(),
                    Localization.Messages.ay(),
                    Localization.Messages.aZ(),
                    Localization.Messages.az(),
                    Localization.Messages.BA(),
                    Localization.Messages.Ba(),
                    Localization.Messages.BB(),
                    Localization.Messages.Bb(),
                    Localization.Messages.BC(),
                    Localization.Messages.Bc()
                };

            // Only the first numeric value is kept, and it is returned only when no source below
            // yields a tag.
            string numericFallback = string.Empty;
            foreach (string key in primaryKeys)
            {
                string value;
                if (!map.TryGetValue(key, out value) || string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                value = value.Trim();
                if (IsNumericTag(value))
                {
                    if (string.IsNullOrEmpty(numericFallback))
                    {
                        numericFallback = value;
                    }

                    continue;
                }

                // Values equal to BD() or readable as a GUID are dropped outright and do not even
                // serve as the numeric fallback.
                if (string.Equals(value, Localization.Messages.BD(), System.StringComparison.OrdinalIgnoreCase) || IsGuidText(value))
                {
                    continue;
                }

                return value;
            }

            // A prefix is put in front of the nominal tag unless the tag already holds it.
            string prefix = LookupText(map, Localization.Messages.Bd(), Localization.Messages.BE());
            if (!isOwnRow && string.IsNullOrWhiteSpace(prefix))
            {
                prefix = LookupText(map, Localization.Messages.Be(), Localization.Messages.BF(), Localization.Messages.Bf());
            }

            string nominalTag = LookupText(map, Localization.Messages.BG(), Localization.Messages.BA(), Localization.Messages.Ba(), Localization.Messages.Bg());
            if (!isOwnRow && string.IsNullOrWhiteSpace(nominalTag))
            {
                nominalTag = LookupText(map, Localization.Messages.Bb(), Localization.Messages.ak(), Localization.Messages.BH());
            }

            if (!string.IsNullOrWhiteSpace(nominalTag))
            {
                string trimmed = nominalTag.Trim();
                // The prefix check looks anywhere in the tag, ignoring case. With prefix N, tag 3
                // becomes N3 and tag N3 stays N3. A prefixed tag is returned even when the tag
                // itself is numeric.
                if (!string.IsNullOrWhiteSpace(prefix) && trimmed.IndexOf(prefix.Trim(), System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return prefix.Trim() + trimmed;
                }

                // With no prefix to add, a numeric nominal tag is passed over in favour of the
                // later fallbacks.
                if (!IsNumericTag(trimmed))
                {
                    return trimmed;
                }
            }

            if (!isOwnRow)
            {
                // Fall back to any value formatted as a size with a unit.
                foreach (KeyValuePair<string, string> pair in map)
                {
                    // Every value in the map is tested, whatever its key, and the first match met
                    // while enumerating the dictionary is returned.
                    string value = pair.Value == null ? string.Empty : pair.Value.Trim();
                    if (LooksLikeSizeWithUnit(value))
                    {
                        return value;
                    }
                }
            }

            // Empty when no key held a numeric value either.
            return numericFallback;
        }

        // Whether a value looks like a size with a unit.
        private static bool LooksLikeSizeWithUnit(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || IsNumericTag(value) || IsGuidText(value))
            {
                return false;
            }

            // Blank, numeric and GUID values were already rejected; the text from o() is removed
            // before the pattern from Bh() is tested ignoring case.
            string letters = value.Trim().Replace(Localization.Messages.o(), string.Empty);
            return System.Text.RegularExpressions.Regex.IsMatch(
                letters,
                Localization.Messages.Bh(),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// True when the trimmed text parses in any format Guid.TryParse accepts; blank text is
        /// never taken as a GUID.
        /// </summary>
        private static bool IsGuidText(string value)
        {
            System.Guid ignored;
            return !string.IsNullOrWhiteSpace(value) && System.Guid.TryParse(value.Trim(), out ignored);
        }

        // Read the row's X/Y/Z coordinates; false unless all three are present and parse.
        private static bool TryExtractPosition(Dictionary<string, string> map, out Point3d position)
        {
            position = Point3d.Origin;

            // Each axis takes the first non-blank value among its five keys, so the three
            // coordinates may come from differently named columns.
            string xSource = LookupText(map, Localization.Messages.BI(), Localization.Messages.Bi(), Localization.Messages.BJ(), Localization.Messages.Bj(), Localization.Messages.BK());
            string ySource = LookupText(map, Localization.Messages.Bk(), Localization.Messages.BL(), Localization.Messages.Bl(), Localization.Messages.BM(), Localization.Messages.Bm());
            string zSource = LookupText(map, Localization.Messages.BN(), Localization.Messages.Bn(), Localization.Messages.BO(), Localization.Messages.Bo(), Localization.Messages.BP());

            if (string.IsNullOrWhiteSpace(xSource) || string.IsNullOrWhiteSpace(ySource) || string.IsNullOrWhiteSpace(zSource))
            {
                return false;
            }

            double x;
            double y;
            double z;
            // TryParseNumber reads commas as decimal points and takes the first number in the
            // text, so a coordinate with surrounding text still parses.
            if (!TryParseNumber(xSource, out x) || !TryParseNumber(ySource, out y) || !TryParseNumber(zSource, out z))
            {
                return false;
            }

            position = new Point3d(x, y, z);
            return true;
        }

        // The nearest unused row with a position, if it lies within one drawing unit of the port.
        private static int FindPortMatchByPosition(Port port, List<PortRecord> rows, bool[] used)
        {
            int bestIndex = -1;
            double bestDistance = double.MaxValue;

            for (int scan = 0; scan < rows.Count; scan++)
            {
                if (used[scan])
                {
                    continue;
                }

                if (!rows[scan].Position.HasValue)
                {
                    continue;
                }

                Point3d portPoint = port.Position;
                double distance = portPoint.DistanceTo(rows[scan].Position.Value);
                // Strictly less, so among rows at equal distance the one earliest in the sorted
                // list wins.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = scan;
                }
            }

            // With no positioned unused rows, bestDistance stays at double.MaxValue and the result
            // is -1. The limit is inclusive, so a row exactly 1.0 away still matches.
            if (bestDistance <= 1d)
            {
                return bestIndex;
            }

            return -1;
        }

        // The single unused row whose port name equals the port's name; -1 if none or ambiguous.
        private static int FindPortMatchByName(Port port, List<PortRecord> rows, bool[] used)
        {
            if (port == null || string.IsNullOrWhiteSpace(port.Name))
            {
                return -1;
            }

            int match = -1;
            for (int scan = 0; scan < rows.Count; scan++)
            {
                if (used[scan] || string.IsNullOrWhiteSpace(rows[scan].PortName))
                {
                    continue;
                }

                // Names are trimmed on both sides and compared ignoring case.
                if (string.Equals(port.Name.Trim(), rows[scan].PortName.Trim(), System.StringComparison.OrdinalIgnoreCase))
                {
                    // A second equal name ends the search with -1, leaving duplicated names to the
                    // sequence and order passes.
                    if (match >= 0)
                    {
                        return -1;
                    }

                    match = scan;
                }
            }

            return match;
        }

        /// <summary>
        /// Searches all rows for one numbered portIndex + 1 before searching for one numbered
        /// portIndex, so 1-based numbering wins: for port 2, a row with Sequence 3 is preferred
        /// over one with Sequence 2. For port 0, the second scan accepts Sequence 0, which is also
        /// the value of rows without any index.
        /// </summary>
        private static int FindPortMatchBySequence(int portIndex, List<PortRecord> rows, bool[] used)
        {
            int oneBased = portIndex + 1;
            for (int scan = 0; scan < rows.Count; scan++)
            {
                if (!used[scan] && rows[scan].Sequence == oneBased)
                {
                    return scan;
                }
            }

            for (int scan = 0; scan < rows.Count; scan++)
            {
                if (!used[scan] && rows[scan].Sequence == portIndex)
                {
                    return scan;
                }
            }

            return -1;
        }

        // Fill in what is still missing per port from another row list, matching by
        // position, sequence, name, then the same index or the first free row.
        private static void FillFromRows(Dictionary<int, NozzleTag> map, List<Port> ports, List<PortRecord> rows)
        {
            if (map == null || ports == null || rows == null || rows.Count == 0)
            {
                return;
            }

            // A fresh used array per call, so rows already taken by the main passes can be
            // consulted again here, each at most once per call.
            bool[] used = new bool[rows.Count];
            for (int portIndex = 0; portIndex < ports.Count; portIndex++)
            {
                // Unlike the main passes, sequence is tried before name.
                int match = FindPortMatchByPosition(ports[portIndex], rows, used);
                if (match < 0)
                {
                    match = FindPortMatchBySequence(portIndex, rows, used);
                }

                if (match < 0)
                {
                    match = FindPortMatchByName(ports[portIndex], rows, used);
                }

                // The same-index and first-free fallbacks give every port a row while unused rows
                // remain; with more ports than rows, the last ports get nothing.
                if (match < 0 && portIndex < rows.Count && !used[portIndex])
                {
                    match = portIndex;
                }

                if (match < 0)
                {
                    match = FirstFreeIndex(rows, used);
                }

                if (match < 0)
                {
                    continue;
                }

                // The row is consumed even when the port's entry already has every field, so it
                // cannot fill another port.
                used[match] = true;
                PortRecord row = rows[match];

                NozzleTag existing;
                // A port that got no row in the main passes receives a new entry, with its
                // identity built the same way as in CommitMatch.
                if (!map.TryGetValue(portIndex, out existing))
                {
                    string identity = row.RowId >= 0 ? Localization.Messages.BQ() + row.RowId.ToString(System.Globalization.CultureInfo.InvariantCulture) : Localization.Messages.Bp() + (portIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    existing = new NozzleTag();
                    existing.Identity = identity;
                    existing.RowId = row.RowId;
                    map[portIndex] = existing;
                }

                // A tag is replaced only when the current one is blank, numeric, a GUID or BD()
                // and the row's tag is none of these; size and unit are filled only when blank.
                if (IsMeaningfulTag(row.Tag) && !IsMeaningfulTag(existing.Tag))
                {
                    existing.Tag = row.Tag.Trim();
                }

                if (string.IsNullOrWhiteSpace(existing.RawNominalSize) && !string.IsNullOrWhiteSpace(row.RawNominalSize))
                {
                    existing.RawNominalSize = row.RawNominalSize;
                }

                if (string.IsNullOrWhiteSpace(existing.NominalUnit) && !string.IsNullOrWhiteSpace(row.NominalUnit))
                {
                    existing.NominalUnit = row.NominalUnit;
                }
            }
        }

        /// <summary>
        /// Lowest unused index, or -1 when every row is used.
        /// </summary>
        private static int FirstFreeIndex(List<PortRecord> rows, bool[] used)
        {
            for (int scan = 0; scan < rows.Count; scan++)
            {
                if (!used[scan])
                {
                    return scan;
                }
            }

            return -1;
        }

        /// <summary>
        /// Rejects blank, numeric and GUID text and the value from BD(), so a numeric tag from the
        /// candidate rows can still be replaced by a textual one in FillFromRows.
        /// </summary>
        private static bool IsMeaningfulTag(string text)
        {
            return !string.IsNullOrWhiteSpace(text) &&
                   !IsNumericTag(text) &&
                   !IsGuidText(text) &&
                   !string.Equals(text.Trim(), Localization.Messages.BD(), System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces any entry for the port and marks the row used. The identity is BQ() plus the
        /// row id, so row 57 gives BQ() followed by 57; when the id is negative it is Bp() plus the
        /// 1-based port number.
        /// </summary>
        private static void CommitMatch(Dictionary<int, NozzleTag> map, int portIndex, PortRecord row, bool[] used, int rowIndex)
        {
            string identity = row.RowId >= 0 ? Localization.Messages.BQ() + row.RowId.ToString(System.Globalization.CultureInfo.InvariantCulture) : Localization.Messages.Bp() + (portIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            map[portIndex] = new NozzleTag
            {
                Identity = identity,
                Tag = row.Tag,
                RawNominalSize = row.RawNominalSize,
                NominalUnit = row.NominalUnit,
                RowId = row.RowId
            };
            used[rowIndex] = true;
        }

        // Rows with an index come first, ordered by it; the rest keep the order they were read in.
        private static void SortRows(List<PortRecord> rows)
        {
            rows.Sort((left, right) =>
            {
                bool leftHasIndex = left.Sequence > 0;
                bool rightHasIndex = right.Sequence > 0;

                if (leftHasIndex && rightHasIndex)
                {
                    int bySequence = left.Sequence.CompareTo(right.Sequence);
                    if (bySequence != 0)
                    {
                        return bySequence;
                    }
                }
                else if (leftHasIndex)
                {
                    return -1;
                }
                else if (rightHasIndex)
                {
                    return 1;
                }

                // Order breaks ties because List.Sort is not stable. Example: rows with (Sequence,
                // Order) of (0,0), (2,1) and (1,2) end up as (1,2), (2,1), (0,0).
                return left.Order.CompareTo(right.Order);
            });
        }

        // The number captured from a port name, 0 if none.
        private static int ParsePortNameNumber(string portName)
        {
            if (string.IsNullOrWhiteSpace(portName))
            {
                return 0;
            }

            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(portName.Trim(), Localization.Messages.Bq(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            int number;
            // Group 1 of the pattern from Bq() must parse as an int; no match, an empty group or
            // an out-of-range number gives 0, which callers treat as no index.
            if (match.Success && int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number))
            {
                return number;
            }

            return 0;
        }

        /// <summary>
        /// Returns the trimmed value of the first key with a non-blank value, or empty. Map keys
        /// went through NormalizeKey, so a lookup key containing spaces or punctuation can never
        /// match.
        /// </summary>
        private static string LookupText(Dictionary<string, string> map, params string[] keys)
        {
            foreach (string key in keys)
            {
                string value;
                if (map.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Only the first non-blank value is parsed. A negative result is returned as is, though
        /// SortRows treats it like a missing index.
        /// </summary>
        private static int LookupInt(Dictionary<string, string> map, params string[] keys)
        {
            int value;
            if (int.TryParse(LookupText(map, keys), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            return 0;
        }

        /// <summary>
        /// Keeps only letters and digits, lower-cased with the invariant culture. Port-No. becomes
        /// portno, and a key made only of punctuation becomes empty and is skipped by ReadPortRow.
        /// </summary>
        private static string NormalizeKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder(key.Length);
            foreach (char character in key)
            {
                if (char.IsLetterOrDigit(character))
                {
                    builder.Append(char.ToLowerInvariant(character));
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Blank text counts as numeric, so callers that reject numeric tags also reject blank
        /// ones; otherwise a match of either pattern, BR() or Br(), on the trimmed text is enough.
        /// </summary>
        private static bool IsNumericTag(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                return true;
            }

            return System.Text.RegularExpressions.Regex.IsMatch(tag.Trim(), Localization.Messages.BR(), System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
                   System.Text.RegularExpressions.Regex.IsMatch(tag.Trim(), Localization.Messages.Br(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // A whole number plus fraction when the text holds one, otherwise the first number found.
        private static bool TryParseNumber(string text, out double value)
        {
            value = 0d;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Commas become decimal points before matching, so 2,5 is read as 2.5.
            string cleaned = text.Trim().Replace(',', '.');
            System.Text.RegularExpressions.Match mixed = System.Text.RegularExpressions.Regex.Match(cleaned, Localization.Messages.BS());
            if (mixed.Success)
            {
                double wholePart = 0d;
                if (mixed.Groups[1].Success)
                {
                    // The whole part is optional; when its group is absent or unparsable it counts
                    // as 0.
                    double.TryParse(mixed.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out wholePart);
                }

                double numerator;
                double denominator;
                if (!double.TryParse(mixed.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out numerator) ||
                    !double.TryParse(mixed.Groups[3].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out denominator) ||
                    denominator == 0d)
                {
                    return false;
                }

                // Example: groups holding 1, 1 and 2 give 1 + 1 / 2 = 1.5. A zero denominator
                // already failed above, and unlike the first-number branch below, this branch also
                // fails for a result of 0 or less.
                value = wholePart + numerator / denominator;
                return value > 0d;
            }

            System.Text.RegularExpressions.Match first = System.Text.RegularExpressions.Regex.Match(cleaned, Localization.Messages.Bs());
            if (!first.Success)
            {
                return false;
            }

            // Parsed with the invariant culture and float style; a match that double cannot read
            // returns false with value 0.
            return double.TryParse(first.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Removes the markers from BT(), ae(), V() and v(), then keeps the tag's own spelling when
        /// it matches the pattern from Bt() or BU(); otherwise it formats the parsed value. Either
        /// way v() is appended once, so a tag that already carried v() does not get it twice.
        /// </summary>
        private static string FormatTagWithUnit(string originalTag, double value)
        {
            string trimmed = originalTag
                .Replace(Localization.Messages.BT(), string.Empty)
                .Replace(Localization.Messages.ae(), string.Empty)
                .Replace(Localization.Messages.V(), string.Empty)
                .Replace(Localization.Messages.v(), string.Empty)
                .Trim();

            if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, Localization.Messages.Bt()) || System.Text.RegularExpressions.Regex.IsMatch(trimmed, Localization.Messages.BU()))
            {
                return trimmed + Localization.Messages.v();
            }

            return FormatNumber(value) + Localization.Messages.v();
        }

        // Invariant culture, so the decimal separator does not depend on the user's culture.
        private static string FormatNumber(double value)
        {
            return value.ToString(Localization.Messages.Bu(), System.Globalization.CultureInfo.InvariantCulture);
        }

        // Snap a value to the nearest standard nominal pipe size (inches) when it lies
        // within tolerance, else leave it untouched.
        private static double RoundToNearestPlantSize(double value)
        {
            double[] standard = new double[]
            {
                0.125, 0.25, 0.375, 0.5, 0.75, 1.0, 1.25, 1.5, 2.0, 2.5, 3.0, 3.5, 4.0,
                5.0, 6.0, 8.0, 10.0, 12.0, 14.0, 16.0, 18.0, 20.0, 22.0, 24.0, 26.0,
                28.0, 30.0, 32.0, 34.0, 36.0, 40.0, 42.0, 44.0, 48.0, 50.0, 54.0, 60.0
            };

            double nearest = value;
            double smallestDiff = double.MaxValue;
            foreach (double size in standard)
            {
                double diff = System.Math.Abs(size - value);
                // Strictly less over an ascending list, so on an exact midpoint the smaller size
                // wins: 1.125 picks 1.0 over 1.25.
                if (diff < smallestDiff)
                {
                    smallestDiff = diff;
                    nearest = size;
                }
            }

            // The tolerance is 0.08 or 4% of the value, whichever is larger. 1.125 lies 0.125 from
            // 1.0, beyond max(0.08, 0.045), so it is returned unchanged; 62 lies 2 from 60, within
            // 2.48, so it becomes 60.
            double tolerance = System.Math.Max(0.08d, value * 0.04d);
            if (smallestDiff <= tolerance)
            {
                return nearest;
            }

            return value;
        }
    }
}
