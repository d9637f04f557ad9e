// Stand-in for the maker's account-service client library (SupportLib): its error codes.
using System;
using System.ComponentModel;

namespace SupportLib
{
    public enum ErrCode
    {
        [Description("Успешно")]
        Successfull = 0,
        [Description("Нет соединения с сервером авторизации")]
        ERR_NETWORK,
        [Description("E-mail или пароль указаны неверно")]
        ERR_USER_AUTH_WRONG_PASSWORD,
        [Description("Превышено количество попыток входа")]
        ERR_USER_AUTH_TOO_MANY_USER_REQUESTS,
        [Description("На указанный E-mail ранее уже была выписана демо-версия программы")]
        ERR_USER_AUTH_DEMO_EXISTS,
        [Description("У пользователя нет покупок этого продукта")]
        NotSaleForUser,
        [Description("Сервер лицензий отказал в выдаче лицензии")]
        ERR_LICENSE_REFUSED
    }

    public static class EnumSupport
    {
        public static string GetEnumDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute?.Description ?? value.ToString();
        }
    }
}
