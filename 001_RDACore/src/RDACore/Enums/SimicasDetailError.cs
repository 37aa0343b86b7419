namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    internal enum SimicasDetailError
    {
        // the platform's USER_LOGGED_IN_ALREADY, handed on as ExternalErrorCodeEnum.AccountLoginByOtherClient
        LOGIN_FAIL_PASSWORD_WRONG = 1002,
    }
}
