/*
 * Uploads one log file to an HTTP server as multipart form data and reports the outcome as an
 * UploadResult rather than throwing. The constructor sets up a single HttpClient with a base
 * address and timeout. UploadLogFileAsync checks that the file exists, streams it under the form
 * field "file", posts it to a relative upload path, and maps each outcome to a result: success,
 * non-success status, IO error or any other exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Strings;

namespace scratch_link
{
	public class LogFileUploader
    {
        private readonly HttpClient _httpClient;

        public LogFileUploader(string publicIPOrDomain = "http://log.telemetry.example:1209")
        {
            _httpClient = new HttpClient();
            // Trailing slashes are trimmed from the base address before the relative upload path
            // is resolved against it.
            _httpClient.BaseAddress = new Uri(publicIPOrDomain.TrimEnd('/'));
            // A request running past ten minutes is cancelled, and that cancellation lands in the
            // general exception handler below.
            _httpClient.Timeout = TimeSpan.FromMinutes(10);
        }

        public async Task<UploadResult> UploadLogFileAsync(string filePath)
        {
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
                    // FileShare.ReadWrite lets the file be read even while another process still
                    // has it open for writing.
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // The stream content reads from fs lazily, so fs must stay open until
                        // PostAsync finishes, which the enclosing using guarantees.
                        StreamContent fileContent = new StreamContent(fs);
                        content.Add(fileContent, "file", Path.GetFileName(filePath));
                        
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
                            // On a non-success status, only the status code is reported and the
                            // response body is never read.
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
                // This also covers a file that disappears between the existence check and opening
                // it.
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
            public List<UploadResult> Results { get; set; } = new List<UploadResult>();

            /// <summary>
            /// Both counts rescan Results on every access. For example, three results with two
            /// successes give 2 here and 1 below.
            /// </summary>
            public int SuccessCount => this.Results.Count(r => r.Success);

            public int FailureCount => this.Results.Count(r => !r.Success);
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
