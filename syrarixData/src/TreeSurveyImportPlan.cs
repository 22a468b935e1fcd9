/*
 * Describes how to import a delimited tree-survey file: path, delimiter, header row, position
 * mode, optional EPSG code, optional column indices for position, height and width, constant
 * height and width values, and extra named attribute columns.
 */
namespace syrarix.Data
{
    public sealed class TreeSurveyAttribute
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The parameterless form leaves Name empty and ColumnIndex 0.
        /// </summary>
        public TreeSurveyAttribute() { }
        public TreeSurveyAttribute(string name, int columnIndex)
        {
            Name = name;
            ColumnIndex = columnIndex;
        }
        public int ColumnIndex { get; set; }
    }
    public sealed class TreeSurveyImportPlan
    {
        public string FilePath { get; set; } = string.Empty;
        public char Delimiter { get; set; } = ',';
        public bool HasHeaderRow { get; set; } = true;
        public TreeSurveyPositionMode PositionMode { get; set; }
        public int? SourceCrsEpsgCode { get; set; }
        /// <summary>
        /// A null column index means no column is assigned.
        /// </summary>
        public int? XColumn { get; set; }
        public int? YColumn { get; set; }
        public int? HeightColumn { get; set; }
        public int? WidthColumn { get; set; }
        public double HeightConstant { get; set; } = 12.0;
        public double WidthConstant { get; set; } = 7.2;
        public System.Collections.Generic.List<TreeSurveyAttribute> Attributes { get; set; } = new();
    }
}
