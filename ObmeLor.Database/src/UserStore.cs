/*
 * Before each User save, sets PasswordExpiration to now plus PasswordExpirationTime when the
 * password has an original value recorded, capping the result at DateTime.MaxValue.
 */
using System;
using ObmeLor.Core;

namespace ObmeLor.Database;

public class UserStore : Store<User>
{

    public static TimeSpan PasswordExpirationTime { get; set; }

    protected override void BeforeSave(User entity)
    {
        base.BeforeSave(entity);

        if (entity.HasOriginalValue(x => x.Password))
        {
            // Checking the remaining room first keeps the addition from overflowing; for example,
            // a TimeSpan.MaxValue expiration time yields DateTime.MaxValue.
            if (DateTime.MaxValue - DateTime.Now < PasswordExpirationTime)
            {
                entity.PasswordExpiration = DateTime.MaxValue;
            }
            else
            {
                entity.PasswordExpiration = DateTime.UtcNow + PasswordExpirationTime;
            }
        }
    }
}
