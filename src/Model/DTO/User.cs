/*
 * One entry in a LoginResponse's user list, with a numeric id and role.
 */
namespace Quaratra.Model.DTO
{
    public class User
    {
        public int id { get; set; }
        public int role { get; set; }
        public string username { get; set; }
    }
}
