/*
 * Protobuf-net message types for a list of web requests and a list of responses. A request names
 * its host by the BaseUrl enum, plus a service path, method, headers and raw body; a response
 * carries the status code and headers.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace IXVEBEX.Proto.ExpressHttpService
{
    /// <summary>
    /// The request and response files a device exchanges for web calls made on its behalf.
    /// </summary>
    [ProtoContract]
    public class ExpressHTTPService
    {
        /// <summary>
        /// ProtoMember numbers are the wire field numbers, so changing one stops data written with
        /// the old number from being read into this property.
        /// </summary>
        [ProtoMember(1)]
        public List<RawResourceRequest> RawResourceRequests { get; set; } = new();

        [ProtoMember(2)]
        public List<RawResourceResponse> RawResourceResponses { get; set; } = new();
    }

    [ProtoContract]
    public class RawResourceRequest
    {
        [ProtoMember(1)]
        public BaseUrl base_url { get; set; }

        [ProtoMember(2)]
        public string ServiceUrl { get; set; }

        [ProtoMember(3)]
        public HTTPMethod Method { get; set; }

        [ProtoMember(4)]
        public List<HTTPHeader> Headers { get; set; } = new();

        [ProtoMember(5)]
        public byte[] RawBody { get; set; }

        [ProtoMember(6)]
        public string ResponseLocation { get; set; }

        /// <summary>
        /// Enum members go on the wire as their integers, counted from GcsProd as 0, so inserting
        /// or reordering members changes what stored values mean.
        /// </summary>
        public enum BaseUrl
        {
            GcsProd,
            GcsStage,
            GcsTest,
            GcsChina,
            ConnectapiProd,
            ConnectapiStage,
            ConnectapiTest,
            ConnectapiChina,
            VelreviaProd,
            VelreviaTest
        }

        /// <summary>
        /// Also sent as integers: Get is 0 and Head is 5.
        /// </summary>
        public enum HTTPMethod
        {
            Get,
            Put,
            Post,
            Delete,
            Patch,
            Head
        }

        [ProtoContract]
        public class HTTPHeader
        {
            [ProtoMember(1)]
            public string Key { get; set; }

            [ProtoMember(2)]
            public string Value { get; set; }
        }
    }

    [ProtoContract]
    public class RawResourceResponse
    {
        [ProtoMember(1)]
        public int HttpStatusCode { get; set; }

        [ProtoMember(2)]
        public List<HTTPHeader> Headers { get; set; } = new();

        /// <summary>
        /// A separate type from RawResourceRequest.HTTPHeader, with the same two fields and
        /// numbers.
        /// </summary>
        [ProtoContract]
        public class HTTPHeader
        {
            [ProtoMember(1)]
            public string Key { get; set; }

            [ProtoMember(2)]
            public string Value { get; set; }
        }
    }
}
