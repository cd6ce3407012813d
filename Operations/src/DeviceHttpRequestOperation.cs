/*
 * Carries out HTTP requests on behalf of a device. It reads an encrypted protobuf request file
 * from the device's storage, runs each request in it, and writes back an encrypted protobuf file
 * with the results. The response bodies are also written to paths on the device. ExecuteAsync
 * drives the whole flow. GetDataTypePath finds both file paths from the device's XML description
 * and the Update's data type. GetRestClient and GetRestRequest turn each request message into a
 * RestSharp client and request. CanRunAsync checks the same preconditions but returns false
 * instead of throwing, so callers can skip a run that would fault.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeviceManagement;
using DeviceXmlUtil;
using FluentResults;
using Microsoft.Extensions.Logging;
using ProtoBuf;
using RestSharp;
using Services.Analytics;
using Utilities;
using IXVEBEX.Proto.ExpressHttpService;
using Serializer = ProtoBuf.Serializer;

namespace Operations
{
    /// <summary>
    /// Runs through Operation.RunAsync, so any exception that escapes ExecuteAsync ends as a
    /// Faulted status rather than reaching the caller.
    /// </summary>
    public class DeviceHttpRequestOperation : Operation
    {
        public delegate DeviceHttpRequestOperation Factory(IDevice device, Update update);

        private readonly IDevice _device;
        private readonly IDeviceService _deviceService;

        /// <summary>
        /// Its DataType string is the key looked up in the device's mass-storage data types, for
        /// both the request path and the response path.
        /// </summary>
        private readonly Update _update;
        private readonly Func<string, IRestClient> _restClientFactory;

        public DeviceHttpRequestOperation(
            IDeviceService deviceService,
            IDevice device,
            Update update,
            ILogger<DeviceHttpRequestOperation> logger,
            IAnalyticsProvider analytics,
            Func<string, IRestClient> restClientFactory = null)
            : base(logger, analytics)
        {
            _deviceService = deviceService;
            _device = device;
            _update = update;
            // When no factory is given, every base URL gets a new RestClient; passing a factory
            // lets calls be redirected without touching the network. Each request disposes the
            // client it was given.
            _restClientFactory = restClientFactory ?? (i => new RestClient(i));
        }

        protected override async Task ExecuteAsync()
        {
            // Each failed precondition throws OperationException, and the request file is left in
            // place. The later steps need the manager, the XML device (for the paths and the key)
            // and an existing file.
            IDeviceManager deviceManager = _deviceService.GetManager(_device);
            if (deviceManager == null)
            {
                throw new OperationException($"Failed to retrieve DeviceManager for {_device}");
            }

            XmlDevice xmlDevice = await _deviceService.GetXmlDeviceAsync(_device);
            if (xmlDevice == null)
            {
                throw new OperationException($"Failed to retrieve XmlDevice for {_device}");
            }

            string deviceOutputPath = GetDataTypePath(xmlDevice, _update, TransferDirection.Device);
            if (deviceOutputPath == null)
            {
                throw new OperationException(
                    "Unable to determine DeviceHttpRequest output path");
            }

            if (!await deviceManager.FileExistsAsync(deviceOutputPath))
            {
                throw new OperationException("Device DeviceHttpRequest file does not exist");
            }

            byte[] bytes = await deviceManager.ReadBytes(deviceOutputPath);
            // The device Id is the key here, and the same key encrypts the reply at the end, so
            // both files are tied to this device.
            byte[] decryptedData = TEA.Decrypt(bytes, xmlDevice.Id);

            ExpressHTTPService expressHttpService =
                DeserializeProto<ExpressHTTPService>(decryptedData);

            // Gets one entry per request that got far enough to be added. A request that throws
            // before the Add leaves no entry, so entries line up with requests by position only
            // when none fail.
            var deviceResponseProto = new ExpressHTTPService();

            foreach (RawResourceRequest rawResourceRequest in expressHttpService.RawResourceRequests)
            {
                // The try is per request: an unknown base URL, an unsupported method or a
                // transport error is logged, and the loop moves on to the next request.
                try
                {
                    using IRestClient restClient = GetRestClient(rawResourceRequest);
                    RestRequest restRequest = GetRestRequest(rawResourceRequest);

                    RestResponse restResponse = await restClient.ExecuteAsync(restRequest);

                    var rawResourceResponse = new RawResourceResponse
                    {
                        HttpStatusCode = (int)restResponse.StatusCode
                    };

                    // A null header collection is treated as empty. Header values are stored as
                    // strings, and a null value stays null.
                    foreach (HeaderParameter headerParameter in
                        restResponse.Headers ?? Enumerable.Empty<HeaderParameter>())
                    {
                        rawResourceResponse.Headers.Add(
                            new RawResourceResponse.HTTPHeader
                            {
                                Key = headerParameter.Name,
                                Value = headerParameter.Value?.ToString()
                            });
                    }

                    // The entry is added before the body write below, so a failing write still
                    // leaves the status and headers in the reply.
                    deviceResponseProto.RawResourceResponses.Add(rawResourceResponse);

                    // The body is saved only when a location is given, the status is exactly 200
                    // and the body is not empty. For example, a 201 or a 204, or a 200 with no
                    // bytes, writes nothing to the device.
                    if (!string.IsNullOrWhiteSpace(rawResourceRequest.ResponseLocation) &&
                        restResponse.StatusCode == System.Net.HttpStatusCode.OK &&
                        restResponse.RawBytes?.Length > 0)
                    {
                        await deviceManager.WriteBytes(
                            rawResourceRequest.ResponseLocation,
                            restResponse.RawBytes);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "DeviceHttpRequest Failed");
                }
            }

            // When no PC-direction path is configured, or every request failed, no reply file is
            // written. The request file is still deleted.
            string outputFilePath = GetDataTypePath(xmlDevice, _update, TransferDirection.Pc);
            if (outputFilePath != null && deviceResponseProto.RawResourceResponses.Count > 0)
            {
                using var memStream = new MemoryStream();
                Serializer.Serialize(memStream, deviceResponseProto);
                memStream.Seek(0, SeekOrigin.Begin);
                byte[] serializedData = memStream.ToArray();
                byte[] encryptedData = TEA.Encrypt(serializedData, xmlDevice.Id);

                await deviceManager.WriteBytes(outputFilePath, encryptedData);
            }

            // Reached only if nothing above threw, so a failed reply write keeps the request file
            // for a later run.
            await deviceManager.DeleteAsync(deviceOutputPath);
        }

        /// <summary>
        /// Checks the XML device, then the path, then the manager, then the file, and returns false
        /// at the first one missing. A blank path counts as missing here, while ExecuteAsync
        /// rejects only null.
        /// </summary>
        public async Task<bool> CanRunAsync()
        {
            XmlDevice xmlDevice = await _deviceService.GetXmlDeviceAsync(_device);
            if (xmlDevice == null)
            {
                return false;
            }

            string deviceInputPath = GetDataTypePath(xmlDevice, _update, TransferDirection.Device);
            if (string.IsNullOrWhiteSpace(deviceInputPath))
            {
                return false;
            }

            IDeviceManager deviceManager = _deviceService.GetManager(_device);
            if (deviceManager == null)
            {
                return false;
            }

            return await deviceManager.FileExistsAsync(deviceInputPath);
        }

        private static string GetDataTypePath(
            XmlDevice xmlDevice,
            Update update,
            TransferDirection direction)
        {
            // An unknown data type, or no file entry for the direction, gives null and no
            // exception.
            if (xmlDevice.MassStorageMode.DataTypes.TryGetValue(update.DataType, out DataType dataType))
            {
                // HasFlag matches any file whose direction includes the requested one.
                // SingleOrDefault throws InvalidOperationException when more than one entry
                // matches.
                DataType.FileLocation location = dataType.Files
                    .SingleOrDefault(i =>
                        i.TransferDirection.HasFlag(direction))
                    ?.Location;

                if (location != null)
                {
                    // Example: Path "DORLEREN", BaseName "req", FileExtension ".bin" gives
                    // "DORLEREN/req.bin" (separator depends on the platform).
                    return Path.ChangeExtension(
                        Path.Combine(location.Path, location.BaseName),
                        location.FileExtension);
                }
            }

            return null;
        }

        /// <summary>
        /// Uses protobuf-net over the whole byte array. Invalid data makes the exception propagate,
        /// so ExecuteAsync faults before any request runs.
        /// </summary>
        private static T DeserializeProto<T>(byte[] bytes)
        {
            using var memStream = new MemoryStream(bytes);
            return Serializer.Deserialize<T>(memStream);
        }

        /// <summary>
        /// Maps the base-URL enum in the message to a fixed host, then calls the injected factory.
        /// An unmapped value throws ArgumentOutOfRangeException, which the request loop catches.
        /// </summary>
        private IRestClient GetRestClient(RawResourceRequest request)
        {
            string baseUrl;

            switch (request.base_url)
            {
                case RawResourceRequest.BaseUrl.GcsProd:
                    baseUrl = "https://api.gcs.vendor.example";
                    break;

                case RawResourceRequest.BaseUrl.GcsStage:
                    baseUrl = "https://api.gcs.stage.vendor.example";
                    break;

                case RawResourceRequest.BaseUrl.GcsTest:
                    baseUrl = "https://api.gcs.test.vendor.example";
                    break;

                case RawResourceRequest.BaseUrl.GcsChina:
                    baseUrl = "https://api.gcs.vendor-cn.example";
                    break;

                case RawResourceRequest.BaseUrl.ConnectapiProd:
                    baseUrl = "https://connectapi.vendor.example/";
                    break;

                case RawResourceRequest.BaseUrl.ConnectapiStage:
                    baseUrl = "https://connectapistg.vendor.example/";
                    break;

                case RawResourceRequest.BaseUrl.ConnectapiTest:
                    baseUrl = "https://connectapitest.vendor.example/";
                    break;

                case RawResourceRequest.BaseUrl.ConnectapiChina:
                    baseUrl = "https://connectapi.vendor-cn.example/";
                    break;

                case RawResourceRequest.BaseUrl.VelreviaProd:
                    baseUrl = "https://api.partner.example";
                    break;

                case RawResourceRequest.BaseUrl.VelreviaTest:
                    baseUrl = "https://api-test.partner.example";
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            return _restClientFactory(baseUrl);
        }

        /// <summary>
        /// Converts the message's method enum to a RestSharp Method. An unmapped value throws
        /// NotImplementedException, which the loop also catches, so only that request is skipped.
        /// </summary>
        private static RestRequest GetRestRequest(RawResourceRequest request)
        {

            Method method;

            switch (request.Method)
            {
                case RawResourceRequest.HTTPMethod.Get:
                    method = Method.Get;
                    break;

                case RawResourceRequest.HTTPMethod.Put:
                    method = Method.Put;
                    break;

                case RawResourceRequest.HTTPMethod.Post:
                    method = Method.Post;
                    break;

                case RawResourceRequest.HTTPMethod.Delete:
                    method = Method.Delete;
                    break;

                case RawResourceRequest.HTTPMethod.Patch:
                    method = Method.Patch;
                    break;

                case RawResourceRequest.HTTPMethod.Head:
                    method = Method.Head;
                    break;

                default:
                    throw new NotImplementedException();
            }

            // ServiceUrl is the resource resolved against the client's base URL.
            var restRequest = new RestRequest(request.ServiceUrl, method);
            // A body is attached only when it is non-empty, and it is sent as binary content.
            if (request.RawBody?.Length > 0)
            {
                restRequest.AddBody(request.RawBody, ContentType.Binary);
            }

            // Headers are added in the order the message lists them.
            foreach (RawResourceRequest.HTTPHeader header in request.Headers)
            {
                restRequest.AddHeader(header.Key, header.Value);
            }

            return restRequest;
        }


        /// <summary>
        /// Wraps the data-type key. The two static instances give the keys the operation looks up.
        /// </summary>
        public class Update
        {
            public static readonly Update VelreVia = new Update("VelreviaWebRequests");

            public static readonly Update Ephemeris = new Update("ExpressRequest");

            public Update(string dataType)
            {
                DataType = dataType;
            }

            public string DataType { get; }
        }
    }
}
