/*
 * Token of type System with no JWT, built through the base parameterless constructor, so it is
 * issued at construction and never expires.
 */
namespace Galdezo.Agent.BLL
{
    public sealed class AccessTokenSystem : AccessToken
    {
        public override TokenType Type
        {
            get
            {
                return TokenType.System;
            }
        }

        internal AccessTokenSystem()
        {
        }
    }
}
