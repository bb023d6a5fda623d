/*
 * Reads ladle status from a stored procedure, turns it into an XML document and writes that
 * document to a file. GetLadleStatus returns a LadleStatusResult only when the call succeeded and
 * returned ladle rows plus a TimeSent value, and null otherwise. BuildXml serialises that result
 * and WriteAtomic replaces the target file. The methods share no state; a caller runs them in that
 * order and skips the last two when the first returns null, so the previously written file is
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using LadleStatusXmlWriter.Models;
using MESF.Core.API.Models;
using MESF.Core.API.Services;
using Microsoft.Extensions.Logging;

namespace LadleStatusXmlWriter.Helpers
{
    /// <summary>Result of a GetLadleStatus read.</summary>
    /// <example>
    /// <code>
    /// var result = new LadleStatusResult(ladles, new DateTime(2026, 5, 8, 19, 3, 5));
    /// </code>
    /// </example>
    public record LadleStatusResult(List<LadleStatusItem> Ladles, DateTime TimeSent);

    public static class LadleXmlHelper
    {
        /// <summary>
        /// Sent as the request Method and named in every log message, so failures can be traced to
        /// this call.
        /// </summary>
        private const string StoredProcedure = "NSB.GetLadleStatus";
        /// <summary>
        /// 24-hour clock with seconds and a literal T, without fraction or offset; BuildXml pairs
        /// it with the invariant culture so the output does not vary with the machine's locale.
        /// </summary>
        private const string TimeSentFormat = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Expects two result sets: the first holds one row per ladle, and the second holds a row
        /// whose TimeSent column stamps the snapshot. Each failed check logs and returns null
        /// instead of throwing, but a column that can't be converted in the mapping throws to the
        /// caller.
        /// </summary>
        public static LadleStatusResult? GetLadleStatus(ExecutionProcedureService service, ILogger logger)
        {
            var response = service.ExecuteWithoutUser(new ExecuteRequest { Method = StoredProcedure });

            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                logger.LogError("{sp} failed: {error}", StoredProcedure, response.ErrorMessage);
                return null;
            }
            if (response.Tables.Count < 2)
            {
                logger.LogError("{sp} returned {count} result sets (expected 2). Skipping write.", StoredProcedure, response.Tables.Count);
                return null;
            }

            var ladleRows = response.Tables[0].Rows;
            if (ladleRows.Count == 0)
            {
                logger.LogError("{sp} returned 0 ladles. Skipping write to avoid overwriting the valid XML.", StoredProcedure);
                return null;
            }

            // Only the first row of the second result set is read; any further rows are ignored.
            var meta = response.Tables[1].Rows.FirstOrDefault();
            if (meta == null || !meta.TryGetValue("TimeSent", out var timeSentObj) || timeSentObj == null)
            {
                logger.LogError("{sp} did not return TimeSent. Skipping write.", StoredProcedure);
                return null;
            }

            // A null State becomes an empty string, and the numeric columns go through
            // Convert.ToInt32, so they may arrive as any convertible type.
            var ladles = ladleRows.Select(row => new LadleStatusItem
            {
                Number = Convert.ToInt32(row["Number"]),
                State = row["State"]?.ToString() ?? string.Empty,
                HeatsOnBarrel = Convert.ToInt32(row["HeatsOnBarrel"]),
                HeatsOnSlagLine = Convert.ToInt32(row["HeatsOnSlagLine"]),
                MinutesOnBarrel = Convert.ToInt32(row["MinutesOnBarrel"]),
                MinutesOnSlagLine = Convert.ToInt32(row["MinutesOnSlagLine"])
            }).ToList();

            return new LadleStatusResult(ladles, Convert.ToDateTime(timeSentObj));
        }

        /// <summary>Builds the root-level XML string from a LadleStatusResult.</summary>
        /// <example>
        /// <code>
        /// var xml = LadleXmlHelper.BuildXml(status);
        /// </code>
        /// </example>
        public static string BuildXml(LadleStatusResult status)
        {
            var doc = new XDocument(
                new XElement("LadleStatus",
                    new XElement("TimeSent", status.TimeSent.ToString(TimeSentFormat, System.Globalization.CultureInfo.InvariantCulture)),
                    new XElement("Ladles",
                        status.Ladles.Select(l => new XElement("Ladle",
                            new XElement("Number", l.Number),
                            new XElement("State", l.State),
                            new XElement("HeatsOnBarrel", l.HeatsOnBarrel),
                            new XElement("HeatsOnSlagLine", l.HeatsOnSlagLine),
                            new XElement("MinutesOnBarrel", l.MinutesOnBarrel),
                            new XElement("MinutesOnSlagLine", l.MinutesOnSlagLine)
                        ))
                    )
                )
            );
            // XDocument.ToString returns indented XML without an XML declaration.
            return doc.ToString();
        }

        /// <summary>Writes the XML to disk atomically (tmp file + File.Move).</summary>
        /// <example>
        /// <code>
        /// LadleXmlHelper.WriteAtomic(xml, @"C:\ccstatus", "LadleStatus.xml", logger);
        /// </code>
        /// </example>
        public static void WriteAtomic(string xml, string folder, string fileName, ILogger logger)
        {
            System.IO.Directory.CreateDirectory(folder);
            var destPath = System.IO.Path.Combine(folder, fileName);
            // The temporary file sits beside the target, so Move stays within one folder, and a
            // failure during WriteAllText leaves the previous file untouched.
            var tmpPath = destPath + ".tmp";

            System.IO.File.WriteAllText(tmpPath, xml);
            System.IO.File.Move(tmpPath, destPath, overwrite: true);
            logger.LogInformation("XML written to {dest}", destPath);
        }
    }
}
