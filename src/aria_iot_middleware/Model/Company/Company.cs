/*
 * A company stored by DBService in the companies collection, with its users embedded.
 */
using MongoDB.Bson;

namespace aria_iot_middleware.Model.Company
{
    public class Company
    {
        public ObjectId Id { get; set; }
        public string? Name { get; set; }
        public string? Prefix { get; set; }
        public List<User> Users { get; set; } = new();
    }
}
