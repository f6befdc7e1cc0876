/*
 * Declares the client contract for the upload host: an echo request, a save of a JSON body, a JSON
 * post that returns a token string with the status, and a file put that returns a file path with
 * the status. Every operation reports the HTTP status code.
 */
using System;
using System.Net;

namespace UploadLib.AwsCommunication
{
    public interface IDCAWebService
    {
        IWebProxy UsableProxy { get; set; }
        bool UsableAli { get; set; }

        /// <summary>
        /// 호스트 서버에 에코 요청
        /// </summary>
        /// <param name="requestUri">요청 URI</param>
        /// <returns>HTTP 응답 코드</returns>
        HttpStatusCode Echo(Uri requestUri);

        /// <summary>
        /// 호스트 서버에 data + image 저장
        /// </summary>
        /// <param name="requestUri">요청 URI</param>
        /// <param name="json">data body in json</param>
        /// <returns>HTTP 응답 코드</returns>
        HttpStatusCode Save(Uri requestUri, string json);

        (HttpStatusCode statusCode, string tokenString) PostJson(Uri requestUri, string json);

        (HttpStatusCode statusCode, string filePath) PutFile(Uri requestUri, string file);
    }
}
