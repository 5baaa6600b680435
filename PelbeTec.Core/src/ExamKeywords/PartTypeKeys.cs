using System.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PelbeTec.ExamKeywords
{
    // ---- Per-type post-answer label keywords ----
    // HeadingOnly — label lines that must stand alone (trailing ':' is optional and skipped at match time).
    // Anywhere  — tokens matched against a comma-split of the label (case-insensitive).
    // Words     — phrases scanned anywhere inside a label (used only for the multiple-choice question style).
    public sealed class PartTypeKeys
    {
        /// <summary>
        /// Each list starts as an empty array rather than null, so a type with no keywords of a
        /// kind can be looped over without a null check.
        /// </summary>
        public string[] HeadingOnly = new string[0];
        public string[] Anywhere = new string[0];
        public string[] Words = new string[0];
    }
}
