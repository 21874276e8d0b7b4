/*
 * Extends HaoYunLaiMsgHandler with three public fields for permission data and a flag for having
 * no QQ group, and adds no behaviour of its own.
 */
using System.Collections.Generic;

namespace Socket.MsgHandler
{
    /// <summary>
    /// 登录时收到的权限与QQ群信息
    /// </summary>
    public class CaiShenMsgHanler : HaoYunLaiMsgHandler
    {
        /// <summary>
        /// 权限列表
        /// </summary>
        public List<DataPackRecive.Power> PowerList;

        /// <summary>
        /// 权限
        /// </summary>
        public int? Power;

        /// <summary>
        /// 是否没有QQ群
        /// </summary>
        public bool NoQun;

        /// <summary>
        /// Passes every argument unchanged to the base constructor and leaves PowerList, Power and
        /// NoQun at their defaults of null, null and false.
        /// </summary>
        public CaiShenMsgHanler(string uri, int port, string softId, SocketBase.IMsgBox msgBox, string splitStr = "&sup;") : base(uri, port, softId, msgBox, splitStr)
        {
        }
    }
}
