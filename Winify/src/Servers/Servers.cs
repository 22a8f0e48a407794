using System.Collections.Generic;
using System.Xml.Serialization;

namespace Winify.Servers
{
  /// <summary>
  /// The saved list of servers.
  /// </summary>
  public class Servers
  {
    [XmlElement("Server")]
    public List<Server> Server { get; set; } = new List<Server>();
  }
}
