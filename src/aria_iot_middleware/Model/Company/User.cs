/*
 * User account with an ObjectId, username and password, stored by DBService.
 */
using MongoDB.Bson;

namespace aria_iot_middleware.Model.Company
{
    public class User
    {
        public ObjectId Id { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
    }
}
