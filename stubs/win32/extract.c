/* Stand-in for the maker's closed extract.dll: GetValue derives the 8-byte package key from the
 * key block and the package version. The package maker (stubs/camera) uses the same rule. */
#include <string.h>

void GetValue(const unsigned char *basebinary, unsigned char *key, const char *version)
{
    size_t n = strlen(version);
    for (int i = 0; i < 8; i++)
        key[i] = basebinary[i] ^ (unsigned char)version[n ? i % n : 0];
}
