/*
 * Plain row and column pair naming one table cell.
 */
namespace ZoneModStudio.Core.Table {
  public struct CellPos {
    public int Row, Col;
    public CellPos(int row, int col) { Row = row; Col = col; }
  }
}
