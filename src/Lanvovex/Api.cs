using System;
using System.Net.Http;
using System.Net.Http.Headers;
using NLog;
using System.Web;
using Newtonsoft.Json;
using TormeRa.Pages;

namespace TormeRa.Lanvovex
{
    public class AccountApiResult
    {
        public Boolean Success { get; set; }
        public String Result { get; set; }
        public String Msg { get; set; }
    }

    public class CreateNoteResult
    {
        public int id { get; set; }
        public int value { get; set; }
    }
}
