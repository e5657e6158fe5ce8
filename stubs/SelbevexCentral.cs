// Stand-in for the central sign-in and store service, which is not rebuilt: it never goes online,
// signs in as the local user and lists its products from catalog.json beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace dorvezo.ezmuzeCentral
{
    public class SelbevexCentral
    {
        public bool Authenticated { get; private set; }
        public bool Online => false;
        public string UserName { get; private set; }
        public string AccessToken { get; private set; }

        public void Login(Action loggedIn)
        {
            UserName = Environment.UserName;
            AccessToken = "local:" + UserName;
            Authenticated = true;
            loggedIn();
        }

        public IEnumerable<NGProduct> GetProducts()
        {
            return JsonConvert.DeserializeObject<List<NGProduct>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")));
        }
    }
}
