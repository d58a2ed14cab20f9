/*
 * Names the create, update and delete kinds of change to an entity.
 */
namespace Privivio.Data.EntityFramework;

public enum EUpdateType
{
    CREATE = 0,

    UPDATE = 1,

    DELETE = 2
}
