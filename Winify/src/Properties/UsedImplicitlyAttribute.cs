using System;

namespace Winify.Properties
{
  /// <summary>
  /// Marks a member that is used through reflection, such as a constructor called by Newtonsoft.Json.
  /// </summary>
  [AttributeUsage(AttributeTargets.All)]
  public sealed class UsedImplicitlyAttribute : Attribute
  {
  }
}
