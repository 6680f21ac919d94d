/*
 * Product editions that License.EditionType parses by exact name from the license XML.
 */
namespace SYVAZO.License {
    public enum eEditionType {
        Standard,
        Professional,
        Enterprise,
        Ultimate
    }
}
