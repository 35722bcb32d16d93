/*
 * Posts master data items to the masterdata/dataitems route and checks the outcome in the HTTP
 * response and, for a successful insert, directly in the PostgreSQL table. Insert wraps each item
 * with a fresh CRI so that only the ID can clash between requests. The refusal cases cover a
 * duplicate ID, a non-ISO date, a blank or missing ID and a key meant for another route.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Npgsql;
using Xunit;

namespace API.Tests
{
    /// <summary>Needs PostgreSQL with the database of host/setup-db.sh.</summary>
    [Collection("service")]
    public class MasterDataTests
    {
        private const string Key = "masterdata-sample-key";
        private readonly ServiceHost _host;

        public MasterDataTests(ServiceHost host)
        {
            _host = host;
        }

        private HttpResponseMessage Insert(string dataItem, string key = Key)
        {
            // A new GUID CRI per request, so a duplicate can only come from the item's own ID.
            string body = $"{{\"CRI\":\"{Guid.NewGuid()}\",\"dataitem\":{dataItem}}}";
            return _host.Send(HttpMethod.Post, "masterdata/dataitems", content: new StringContent(body, Encoding.UTF8, "application/json"), apiKey: key);
        }

        [Fact]
        public void Insert_WritesTheRowWithEveryField()
        {
            string id = "md-" + Guid.NewGuid().ToString("N");

            // The ID is sent padded with spaces, and the row is found below by the unpadded ID, so
            // the service must store it trimmed.
            var response = Insert($"{{\"ID\":\" {id} \",\"Label01\":\"first\",\"Label09\":\"ninth\",\"Int01\":7,\"Int05\":-3,\"Datetime01\":\"2021-03-31T10:23:20.396\",\"Datetime05\":\"2020-01-02\"}}");

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            using (var connection = new NpgsqlConnection("Host=localhost;Port=5432;Database=seeappinterface;Username=seeapp;Password=seeapp"))
            {
                connection.Open();
                var command = new NpgsqlCommand("SELECT \"Label01\", \"Label09\", \"Int01\", \"Int05\", \"Datetime01\", \"Datetime05\", \"Label02\", \"Int02\" FROM \"MasterDataItemsTableForSpeechExecEnterprise\" WHERE \"ID\" = @id", connection);
                command.Parameters.AddWithValue("id", id);
                using (var reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal("first", reader.GetString(0));
                    Assert.Equal("ninth", reader.GetString(1));
                    Assert.Equal(7, reader.GetInt32(2));
                    Assert.Equal(-3, reader.GetInt32(3));
                    // Both the ISO date-time with milliseconds and the date-only value must come
                    // back as exact DateTime values.
                    Assert.Equal(new DateTime(2021, 3, 31, 10, 23, 20, 396), reader.GetDateTime(4));
                    Assert.Equal(new DateTime(2020, 1, 2), reader.GetDateTime(5));
                    // Label02 and Int02 were not sent and must be stored as NULL.
                    Assert.True(reader.IsDBNull(6));
                    Assert.True(reader.IsDBNull(7));
                }
            }
        }

        [Fact]
        public void Insert_Refused()
        {
            string id = "md-" + Guid.NewGuid().ToString("N");
            Assert.Equal(HttpStatusCode.Created, Insert($"{{\"ID\":\"{id}\"}}").StatusCode);

            // Every request is sent while this array is built, in this order, before any assertion
            // runs; the conflict case relies on the insert just above having succeeded.
            var cases = new[]
            {
                Tuple.Create(Insert($"{{\"ID\":\"{id}\",\"Label01\":\"again\"}}"), HttpStatusCode.Conflict, "ID_already_exists"),
                Tuple.Create(Insert("{\"ID\":\"md-bad-date\",\"Datetime03\":\"31.03.2021\"}"), HttpStatusCode.BadRequest, "DateTime_value_not_valid"),
                Tuple.Create(Insert("{\"ID\":\"   \"}"), HttpStatusCode.BadRequest, "ID_not_valid"),
                Tuple.Create(Insert("{\"Label01\":\"no id\"}"), HttpStatusCode.BadRequest, "ID_not_valid"),
                Tuple.Create(Insert($"{{\"ID\":\"{id}-other\"}}", "dms-sample-key-1"), HttpStatusCode.Unauthorized, "Invalid_api_key"),
            };
            foreach (var c in cases)
            {
                Assert.Equal(c.Item2, c.Item1.StatusCode);
                Assert.Equal(c.Item3, ServiceHost.FailureCode(c.Item1));
            }
        }
    }
}
