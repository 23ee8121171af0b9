/*
 * Builds Android-native HTTP handlers through one shared factory instance. The handlers decompress
 * gzip and deflate responses.
 */
using Xamarin.Android.Net;
using System.Net.Http;

namespace LanlaNia.MobileApp.Droid
{
    public class HttpMessageHandlerFactory : IHttpMessageHandlerFactory
    {
        public static readonly IHttpMessageHandlerFactory Instance
            = new HttpMessageHandlerFactory();

        HttpMessageHandler IHttpMessageHandlerFactory.Create()
        {
            var handler = new AndroidClientHandler();
            handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
            // Redirects are not followed, so a 3xx response reaches the caller as it is.
            handler.AllowAutoRedirect = false;
            return handler;
        }
    }
}
