/*
 * Polymorphic request base. JsonSubtypes reads Name to choose a subtype, and CheckHealth resolves
 * here to the Requests namespace class.
 */
using JsonSubTypes;
using Newtonsoft.Json;
using Winify.IoT.Actions.Requests;

namespace Winify.IoT.Actions
{
  [JsonConverter(typeof(JsonSubtypes), "Name")]
  [JsonSubtypes.KnownSubType(typeof(CheckHealth), nameof(CheckHealth))]
  public abstract class Request
  {
    public abstract string Name { get; }
  }
}
