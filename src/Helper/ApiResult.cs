namespace ObriDex.Helper
{
    /// <summary>What an <see cref="ApiUtils"/> call gave: the parsed JSON body, or the error.</summary>
    public class ApiResult
    {
        public object Data { get; private set; }
        public object Error { get; private set; }

        public static ApiResult Generate(object data, object error)
        {
            return new ApiResult { Data = data, Error = error };
        }
    }
}
