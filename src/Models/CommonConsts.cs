/*
 * Shared constants and enums for users, values, sorting, policies, weekdays and payment channels.
 * UserType is a flags enum where ADMIN is -1 with all bits set, so ADMIN.HasFlag of any member is
 * true, and GUEST is 0, so every value HasFlag(GUEST).
 */
using System;

namespace net.xBei.Models;
/// <summary>
/// 相关常量值
/// <para>此类用于抽象所有WEBAPI的常量定义</para>
/// </summary>
public static class CommonConsts
{
    public const String REDISKEY_USERID = "UserId";
    /// <summary>
    /// 用户类型
    /// 需要注意实际对应的策略定义
    /// Frontend前台 XBei.WebApi.Models.Constant.GUEST|XBei.WebApi.Models.Constant.USER 
    /// Backend后台 XBei.WebApi.Models.Constant.BACKEND
    /// </summary>
    [Flags]
    public enum UserType : int
    {
        /// <summary>
        /// 游客
        /// </summary>
        GUEST = 0,
        /// <summary>
        /// 普通用户
        /// </summary>
        USER = 1,
        /// <summary>
        /// 管理员
        /// </summary>
        BACKEND = 2,
        /// <summary>
        /// 系统用户
        /// </summary>
        ADMIN = -1,
    }

    public enum ValueType : int
    {
        STRING = 0,
        INT = 1,
        DATETIME = 2,
        DOUBLE = 3,
    }

    /// <summary>
    /// Starts at 1, so default(SortDirection), which is 0, matches no named member.
    /// </summary>
    public enum SortDirection : int
    {
        ASC = 1,
        DESC = 2,
    }

    /// <summary>
    /// Ordered from Sunday like DayOfWeek, so WeekDays[(int)date.DayOfWeek] gives a date's label.
    /// </summary>
    public static readonly String[] WeekDays = new[] { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };

    public struct Policy
    {
        public const string Backend = "Backend";
        public const string System = "SystemUser";
    }

    public const string SystemUserId = "ThisIsSystemUser";

    /// <summary>
    /// Each channel code equals a PaymentChannel member name, so that member's ToString() yields
    /// it.
    /// </summary>
    public const string PAYMENT_CHANNEL_ALIPAY="AliPay";
    public const string PAYMENT_CHANNEL_WECHAT="WechatPay";
    public const string PAYMENT_CHANNEL_OFFLINE="Funds";
    public const string PAYMENT_CHANNEL_LABEL_ALIPAY="支付宝";
    public const string PAYMENT_CHANNEL_LABEL_WECHAT="微信";
    public const string PAYMENT_CHANNEL_LABEL_OFFLINE="余额";

    public enum PaymentChannel
    {
        Funds=0,
        AliPay=1,
        WechatPay=2,
    }
}
