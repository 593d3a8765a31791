using System.Xml.Linq;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class XElementExtensions
{
    public static byte[] Serialize(this XElement element)
    {
        using var stream = new MemoryStream();
        element.Save(stream);
        return stream.ToArray();
    }

    public static XElement? DeserializeXElement(this byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        // Invalid XML makes Load throw rather than return null.
        return XElement.Load(stream);
    }
}
