using System;
using System.Xml.Serialization;

namespace Garlavel
{
    public partial class XmlUtil
    {
        // Ligados em GetObject quando evento é true: qualquer parte do XML que a classe não
        // conhece faz a leitura falhar, e GetObject retorna default(T).

        static void xs_UnreferencedObject(object sender, UnreferencedObjectEventArgs e)
        {
            throw new InvalidOperationException("Objeto não referenciado no XML.");
        }

        static void xs_UnknownNode(object sender, XmlNodeEventArgs e)
        {
            throw new InvalidOperationException("Nó desconhecido no XML.");
        }

        static void xs_UnknownElement(object sender, XmlElementEventArgs e)
        {
            throw new InvalidOperationException("Elemento desconhecido no XML.");
        }
    }
}
