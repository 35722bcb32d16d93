/*
 * String HTTP content that always sends its text as UTF-8 with the media type application/json;
 * the caller passes JSON that is already serialized.
 */
using Zentevik.GALNENIA.SpeechExec;
using System.Net.Http;
using System.Text;

namespace API.Impl.Data
{
    public class JsonContent : StringContent
    {
        public JsonContent(string content) : base(content, Encoding.UTF8, "application/json")
        {
            Trace.LogEnter("JsonContent", "JsonContent");
        }
    }
}
