/*
 * A Web API controller base that replaces the standard Ok and NotFound results so that responses
 * are JSON envelopes built from Result or Result<T>. Ok with content wraps the value in Result<T>
 * unless the request carries the x-cpit-unwrap header, in which case the framework's default
 * negotiated result is returned. Each custom result class skips content negotiation in
 * ExecuteAsync. It serializes its envelope with Json.NET and returns it as UTF-8 application/json,
 * whatever the client's Accept header says.
 */
using ControlPanelIntegrationCommon.Webserver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Results;

namespace ControlPanelIntegrationCommon
{
    public class BaseApiController : ApiController
    {
        protected override NotFoundResult NotFound()
        {
            return new HitNotFoundResult(this.Request);
        }

        protected override OkResult Ok()
        {
            return new HitOkResult(this.Request);
        }

        protected override OkNegotiatedContentResult<T> Ok<T>(T content)
        {
            // Only the header's presence is tested; its value is never read, so any value, even an
            // empty one, unwraps the response.
            if (Request.Headers.Contains("x-cpit-unwrap"))
                return base.Ok(content);
            else
                return new HitOkNegotiatedContentResult<T>(content, this.Configuration.Services.GetContentNegotiator(), this.Request, new MediaTypeFormatter[] { new JsonMediaTypeFormatter() });
        }
    }

    public class HitNotFoundResult : NotFoundResult
    {
        public HitNotFoundResult(HttpRequestMessage request) : base(request) { }

        public override Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // Always a 404 whose body is a default-constructed Result, so clients get the same
            // envelope shape as a success.
            return Task.FromResult(new HttpResponseMessage()
            {
                StatusCode = HttpStatusCode.NotFound,
                Content = new StringContent(
                        JsonConvert.SerializeObject(new Result()),
                        Encoding.UTF8,
                        "application/json")
            });
        }
    }

    public class HitOkResult : OkResult
    {
        public HitOkResult(HttpRequestMessage request) : base(request) { }

        public override Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // A plain Ok still sends a body: an empty Result envelope with status 200.
            return Task.FromResult(new HttpResponseMessage()
            {
                StatusCode = HttpStatusCode.OK,
                Content = new StringContent(
                        JsonConvert.SerializeObject(new Result()),
                        Encoding.UTF8,
                        "application/json")
            });
        }
    }

    public class HitOkNegotiatedContentResult<T> : OkNegotiatedContentResult<T>
    {
        public HitOkNegotiatedContentResult(T content, IContentNegotiator contentNeg, HttpRequestMessage request, IEnumerable<System.Net.Http.Formatting.MediaTypeFormatter> mediaTypeFormatters) : base(content, contentNeg, request, mediaTypeFormatters) { }

        public override Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // The status is always 200 and the body is Content wrapped in Result<T>. The
            // negotiator and formatters given to the constructor are not consulted here.
            return Task.FromResult(new HttpResponseMessage()
            {
                StatusCode = HttpStatusCode.OK,
                Content = new StringContent(
                        JsonConvert.SerializeObject(new Result<T>(this.Content)),
                        Encoding.UTF8,
                        "application/json")
            });
        }
    }
}
