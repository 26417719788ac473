/* Stands in for StrCmpLogicalW of Windows' shlwapi.dll, which Mono finds as libshlwapi.so beside
   the program. The strings come as UTF-16, as the Unicode import passes them. */
#define _GNU_SOURCE
#include <locale.h>
#include <stdint.h>
#include <wctype.h>

/* Case is folded by the Unicode rules of C.UTF-8, whatever locale the process runs in. */
static locale_t utf8;

__attribute__((constructor)) static void load_locale(void)
{
	utf8 = newlocale(LC_CTYPE_MASK, "C.UTF-8", (locale_t)0);
}

static wint_t fold(uint16_t c)
{
	return utf8 ? towlower_l(c, utf8) : towlower(c);
}

static int isdigit16(uint16_t c)
{
	return c >= '0' && c <= '9';
}

/* Compares the runs of digits at *a and *b by value and moves both pointers past them. */
static int compare_numbers(const uint16_t **a, const uint16_t **b)
{
	const uint16_t *x = *a, *y = *b;
	while (*x == '0') x++;
	while (*y == '0') y++;
	const uint16_t *xs = x, *ys = y;
	while (isdigit16(*x)) x++;
	while (isdigit16(*y)) y++;
	*a = x;
	*b = y;
	/* Without leading zeros, the longer run is the larger number; runs of one length compare
	   digit by digit. */
	if (x - xs != y - ys) return x - xs < y - ys ? -1 : 1;
	for (; xs < x; xs++, ys++)
		if (*xs != *ys) return *xs < *ys ? -1 : 1;
	return 0;
}

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
	while (*a && *b)
	{
		if (isdigit16(*a) && isdigit16(*b))
		{
			int result = compare_numbers(&a, &b);
			if (result) return result;
			continue;
		}
		/* A number comes before any other character. */
		if (isdigit16(*a) != isdigit16(*b)) return isdigit16(*a) ? -1 : 1;
		wint_t x = fold(*a), y = fold(*b);
		if (x != y) return x < y ? -1 : 1;
		a++;
		b++;
	}
	return *a ? 1 : *b ? -1 : 0;
}
