/*
 * Holds two plain data classes, a nozzle tag record and a nominal size with display text and a
 * value in inches; neither has logic of its own.
 */
namespace Licensing
{
    internal sealed class NozzleTag
    {
        public string Identity { get; set; }
        public string Tag { get; set; }
        public string RawNominalSize { get; set; }
        public string NominalUnit { get; set; }
        public int RowId { get; set; }
    }

    internal sealed class NominalSize
    {
        public string DisplayText { get; set; }
        public double Inches { get; set; }
    }
}
