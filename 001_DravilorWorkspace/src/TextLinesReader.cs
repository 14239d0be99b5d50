/*
 * Hands out the lines of an array one at a time; callers test EndReached first, because ReadLine
 * indexes without a bound check.
 */
namespace Dravilor.Workspace
{
  /// <summary>
  /// TextLinesReader
  /// </summary>
  public class TextLinesReader
  {
    string[] _lines;
    int _index;
    public bool EndReached { get { return _index >= _lines.Length; } }
    public TextLinesReader(string[] lines)
    {
      _lines = lines;
    }
    public string ReadLine()
    {
      var result = _lines[_index];
      _index++;
      return result;
    }
  }
}
