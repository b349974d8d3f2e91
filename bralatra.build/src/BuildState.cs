/*
 * Five build outcomes; GiteaRepository lowercases them when posting commit statuses.
 */
using bralatra.build.repositories;

namespace bralatra.build
{
    public enum BuildState
    {
        PENDING, SUCCESS, ERROR, FAILURE, WARNING
    };
}
