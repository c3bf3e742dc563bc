/*
 * Holds the NLog logger that the web server error handling uses.
 */
namespace ControlPanelIntegrationCommon.Webserver
{
  public class ErrorHandlerConfiguration
  {
    public NLog.Logger Log { get; set; }
  }
}
