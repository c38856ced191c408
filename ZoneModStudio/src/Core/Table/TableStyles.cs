namespace ZoneModStudio.Core.Table
{
    /// <summary>
    /// The writer's style hints for FileCell.Style; in xlsx each is the index of a cell format in
    /// the book's styles, so Text, the default of every cell, is 0.
    /// </summary>
    public static class TableStyles
    {
        public const int Text = 0, Header = 1, Meta = 2, Value = 3, ValueGame = 4, ValueNew = 5;
    }
}
