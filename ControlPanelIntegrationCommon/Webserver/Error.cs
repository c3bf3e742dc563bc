/*
 * Carries an error code, message and optional exception text as a data contract for serialized
 * error responses. The constructors differ only in where the code and text come from.
 */
using System;
using System.Runtime.Serialization;

namespace ControlPanelIntegrationCommon.Webserver
{
  [DataContract]
  public class Error
  {
    public Error(int errorCode, string message)
    {
      ErrorCode = errorCode;
      Message = message;
    }

    public Error(int errorCode, Exception ex)
    {
      this.ErrorCode = errorCode;
      this.Message = ex.Message;
      this.ExceptionToString = ex.ToString();
    }

    public Error(Exception ex)
    {
      AppException appEx = ex as AppException;

      // Exceptions that are not AppException get int.MaxValue as their error code.
      if (appEx == null)
        this.ErrorCode = int.MaxValue;
      else
        this.ErrorCode = appEx.ErrorCode;

      this.Message = ex.Message;
      this.ExceptionToString = ex.ToString();
    }

    [DataMember(IsRequired = true, Order = 1)]
    public int ErrorCode { get; private set; }
    [DataMember(IsRequired = true, Order = 2)]
    public string Message { get; private set; }
    [DataMember(IsRequired = false, Order = 3)]
    public string ExceptionToString { get; private set; }

    public override string ToString()
    {
      // The full exception text, including the stack trace, is used in place of the plain message
      // whenever it is present.
      if (ExceptionToString != null)
        return $"[{ErrorCode}] {ExceptionToString}";

      return $"[{ErrorCode}] {Message}";
    }
  }
}
