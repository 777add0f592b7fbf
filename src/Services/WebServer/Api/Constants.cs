namespace RhinoBanana.Services.WebServer.Api
{
    /// <summary>
    /// Status codes and texts shared by the older endpoints.
    /// </summary>
    internal static class Constants
    {
        internal static class Http
        {
            internal const int StatusOk = 200;
            internal const int StatusMethodNotAllowed = 405;
        }

        internal static class Messages
        {
            internal const string MethodNotAllowed = "";
        }
    }
}
