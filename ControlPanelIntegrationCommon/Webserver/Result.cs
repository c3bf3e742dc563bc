using System.Runtime.Serialization;

namespace ControlPanelIntegrationCommon.Webserver
{
  /// <summary>
  /// The JSON body of every reply. Without data it serializes to an empty object.
  /// </summary>
  [DataContract]
  public class Result
  {
  }

  [DataContract]
  public class Result<T> : Result
  {
    public Result(T data)
    {
      Data = data;
    }

    [DataMember(IsRequired = true, Order = 1)]
    public T Data { get; private set; }
  }
}
