using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Strings;
using log4net;

namespace JsonRpcConverters
{
    internal class JsonRpcExceptionConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(scratch_link.JsonRpcException);
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			scratch_link.JsonRpcException ex = (scratch_link.JsonRpcException)value;
			writer.WriteStartObject();
			writer.WritePropertyName(StringTable.FOOLzSYTZ7(15422));
			writer.WriteValue(ex.Code);
			writer.WritePropertyName(StringTable.FOOLzSYTZ7(1830));
			writer.WriteValue(ex.Message);
			// Data is left out entirely when null rather than written as a JSON null.
			if (ex.JsonRpcData != null)
			{
				writer.WritePropertyName(StringTable.FOOLzSYTZ7(15434));
				writer.WriteValue(ex.JsonRpcData);
			}
			writer.WriteEndObject();
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			JObject jobject = JObject.Load(reader);
			// A missing "code" or "message" property gives a null token here, so reading throws
			// instead of returning a partial exception.
			int code = jobject[StringTable.FOOLzSYTZ7(15422)].ToObject<int>();
			string message = jobject[StringTable.FOOLzSYTZ7(1830)].ToString();
			JToken jtoken;
			// Data is optional; an object or array value comes back as its JSON text, not as a
			// structured value.
			return new scratch_link.JsonRpcException(code, message, jobject.TryGetValue(StringTable.FOOLzSYTZ7(15434), out jtoken) ? jtoken.ToString() : null);
		}
	}
}

namespace scratch_link
{
	public class LogFileUploader
    {
        private readonly HttpClient _httpClient;

        public LogFileUploader(string publicIPOrDomain = "http://log.telemetry.example:1209")
        {
            _httpClient = new HttpClient();
            _httpClient.BaseAddress = new Uri(publicIPOrDomain.TrimEnd('/'));
            // Large log files can take a long time to send, so the timeout is well above the
            // default.
            _httpClient.Timeout = TimeSpan.FromMinutes(10);
        }

        public async Task<UploadResult> UploadLogFileAsync(string filePath)
        {
            // A missing file gives a failed result rather than an exception. A file removed after
            // this check ends up in the IOException branch.
            if (!File.Exists(filePath))
            {
                return new UploadResult
                {
                    Success = false,
                    Message = "文件不存在"
                };
            }

            try
            {
                using (MultipartFormDataContent content = new MultipartFormDataContent())
                {
                    // The stream must stay open until PostAsync finishes, because the request body
                    // is read from it during the send. ReadWrite sharing lets a log that is still
                    // being written be uploaded.
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        StreamContent fileContent = new StreamContent(fs);
                        content.Add(fileContent, "file", Path.GetFileName(filePath));
                        
                        // The path starts with "/", so it resolves from the host root and drops
                        // any path in the base address.
                        HttpResponseMessage response = await _httpClient.PostAsync("/api/upload", content);
                        
                        if (response.IsSuccessStatusCode)
                        {
                            string responseBody = await response.Content.ReadAsStringAsync();
                            return new UploadResult
                            {
                                Success = true,
                                Message = "上传成功",
                                Response = responseBody
                            };
                        }
                        else
                        {
                            return new UploadResult
                            {
                                Success = false,
                                Message = $"上传失败: {response.StatusCode}"
                            };
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                return new UploadResult
                {
                    Success = false,
                    Message = StringTable.FOOLzSYTZ7(21596) + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new UploadResult
                {
                    Success = false,
                    Message = StringTable.FOOLzSYTZ7(21636) + ex.Message
                };
            }
        }

        public class UploadResult
        {
            public bool Success { get; set; }

            public string Message { get; set; }

            public string Response { get; set; }
        }

        public class BatchUploadResult
        {
            public List<LogFileUploader.UploadResult> Results { get; set; } = new List<LogFileUploader.UploadResult>();

            /// <summary>
            /// Both counts enumerate Results again on every read.
            /// </summary>
            public int SuccessCount => this.Results.Count((LogFileUploader.UploadResult r) => r.Success);

            public int FailureCount => this.Results.Count((LogFileUploader.UploadResult r) => !r.Success);
        }

        public class UploadProgress
        {
            public string FileName { get; set; }

            public int Current { get; set; }

            public int Total { get; set; }

            public bool Success { get; set; }
        }
    }

}
namespace scratch_link
{
	public class Logger
	{
		public static void Add(string info)
		{
			if (Logger.logger.IsInfoEnabled)
			{
				Logger.logger.Info(info);
			}
		}

		public static void SetLog4NetConfiguration()
		{
			// Until this runs, log4net has no appenders, so Add writes nothing. The path is based
			// on the application directory, not the working directory.
			log4net.Config.XmlConfigurator.Configure(new FileInfo(Logger._log4NetConfigurationPath));
		}

		private static readonly string _log4NetConfigurationPath = AppDomain.CurrentDomain.BaseDirectory + StringTable.FOOLzSYTZ7(15446);

		private static readonly ILog logger = LogManager.GetLogger(StringTable.FOOLzSYTZ7(15478));
	}
}
