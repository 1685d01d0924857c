/*
 * Plugin record of name, path and format; ToString formats one display line.
 */
namespace LiveArrangerNativeHost {

public class PluginItem {
    public string Name;
    public string FilePath;
    public string Format;

    public override string ToString() {
        return "[" + Format + "] " + Name + "  (" + FilePath + ")";
    }
}
}
