/*
 * Outgoing request shapes for a member-time query, account registration and password recovery,
 * each a plain set of string fields.
 */
namespace Socket.DataPackSend
{
    class Membertime
    {

        public string username;
    }


    class Register
    {
        public string username;
        public string password;
        public string repassword;
        public string qq;
        public string code;
        public string soft_id;
    }

    class RetrieveThePassword
    {
        public string username;
        public string qq;
        public string password;
        public string repassword;
        public string soft_id;
    }




}
