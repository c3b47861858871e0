/* Stand-in for GTA San Andreas' gta_sa.exe.  Linked with -no-pie at 0x400000;
 * the section .gtamem is placed at 0xA44000 (see Makefile) so the game
 * addresses the launcher reads and writes are truly part of this image:
 *   0xB6F5F0 player ped pointer (uint32), 0xB7CE50 money (int32),
 *   ped+0x540 health, ped+0x548 armour (float), ped+0x5A0 + slot*0x1C weapon
 *   slots (id +0x0, clip +0x8, total +0xC), ped+0x718 current slot (byte),
 *   0xBA6769 and 0xA444A0 the two HUD-enabled bytes.
 * Values come from gta_sa.values beside the exe (key=value lines: health,
 * armour, money, weapon, clip, total), re-read every 500 ms.  Changes of the
 * two HUD bytes are appended to gta_sa.hud.log beside the exe as
 * "hud=<0xBA6769> <0xA444A0>".  Arguments are ignored; runs until killed. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define MEM_START   0xA44000u
#define MEM_END     0xBA7000u
#define PED_PTR     0xB6F5F0u
#define MONEY       0xB7CE50u
#define HUD_BYTE_1  0xBA6769u
#define HUD_BYTE_2  0xA444A0u
#define PED_ADDR    0xA50000u   /* where this stand-in keeps the player ped */

#define PED_HEALTH  0x540u
#define PED_ARMOUR  0x548u
#define PED_WEAPONS 0x5A0u
#define WEAPON_SIZE 0x1Cu
#define PED_SLOT    0x718u
#define SLOTS       13

__attribute__((section(".gtamem"), used, aligned(4096)))
unsigned char gta_mem[MEM_END - MEM_START];

static volatile unsigned char *at(uint32_t address)
{
    return (volatile unsigned char *)&gta_mem[address - MEM_START];
}

static void put(uint32_t address, const void *value, size_t size)
{
    const unsigned char *src = value;
    volatile unsigned char *dst = at(address);
    for (size_t i = 0; i < size; i++)
        dst[i] = src[i];
}

static void put_i32(uint32_t address, int32_t v) { put(address, &v, sizeof v); }
static void put_u32(uint32_t address, uint32_t v) { put(address, &v, sizeof v); }
static void put_f32(uint32_t address, float v) { put(address, &v, sizeof v); }

/* GTA SA weapon slot of a weapon id. */
static int slot_of(int id)
{
    if (id >= 2 && id <= 9) return 1;
    if (id >= 10 && id <= 15) return 10;
    if ((id >= 16 && id <= 18) || id == 39) return 8;
    if (id >= 22 && id <= 24) return 2;
    if (id >= 25 && id <= 27) return 3;
    if (id == 28 || id == 29 || id == 32) return 4;
    if (id == 30 || id == 31) return 5;
    if (id == 33 || id == 34) return 6;
    if (id >= 35 && id <= 38) return 7;
    if (id == 40) return 12;
    if (id >= 41 && id <= 43) return 9;
    if (id >= 44 && id <= 46) return 11;
    return 0;
}

static char dir[4096];

static void path_of(char *out, size_t size, const char *name)
{
    snprintf(out, size, "%s/%s", dir, name);
}

static void load_values(void)
{
    double health = 100, armour = 0;
    long money = 0, weapon = 0, clip = 0, total = 0;
    char path[4200], line[256];
    path_of(path, sizeof path, "gta_sa.values");
    FILE *f = fopen(path, "r");
    if (f) {
        while (fgets(line, sizeof line, f)) {
            char *eq = strchr(line, '=');
            if (!eq)
                continue;
            *eq = '\0';
            const char *key = line, *val = eq + 1;
            if (strcmp(key, "health") == 0) health = strtod(val, NULL);
            else if (strcmp(key, "armour") == 0) armour = strtod(val, NULL);
            else if (strcmp(key, "money") == 0) money = strtol(val, NULL, 10);
            else if (strcmp(key, "weapon") == 0) weapon = strtol(val, NULL, 10);
            else if (strcmp(key, "clip") == 0) clip = strtol(val, NULL, 10);
            else if (strcmp(key, "total") == 0) total = strtol(val, NULL, 10);
        }
        fclose(f);
    }

    put_u32(PED_PTR, PED_ADDR);
    put_i32(MONEY, (int32_t)money);
    put_f32(PED_ADDR + PED_HEALTH, (float)health);
    put_f32(PED_ADDR + PED_ARMOUR, (float)armour);
    int slot = slot_of((int)weapon);
    for (int s = 0; s < SLOTS; s++) {
        uint32_t w = PED_ADDR + PED_WEAPONS + s * WEAPON_SIZE;
        put_i32(w + 0x0, s == slot ? (int32_t)weapon : 0);
        put_i32(w + 0x8, s == slot ? (int32_t)clip : 0);
        put_i32(w + 0xC, s == slot ? (int32_t)total : 0);
    }
    *at(PED_ADDR + PED_SLOT) = (unsigned char)slot;
}

static void log_hud(int b1, int b2)
{
    char path[4200];
    path_of(path, sizeof path, "gta_sa.hud.log");
    FILE *f = fopen(path, "a");
    if (!f)
        return;
    fprintf(f, "hud=%d %d\n", b1, b2);
    fflush(f);
    fclose(f);
}

int main(int argc, char **argv)
{
    (void)argc;
    (void)argv;
    ssize_t n = readlink("/proc/self/exe", dir, sizeof dir - 1);
    if (n <= 0)
        strcpy(dir, ".");
    else {
        dir[n] = '\0';
        char *slash = strrchr(dir, '/');
        if (slash == dir) dir[1] = '\0';
        else if (slash) *slash = '\0';
        else strcpy(dir, ".");
    }

    *at(HUD_BYTE_1) = 1;
    *at(HUD_BYTE_2) = 1;
    load_values();
    int last1 = *at(HUD_BYTE_1), last2 = *at(HUD_BYTE_2);
    log_hud(last1, last2);

    struct timespec tick = { 0, 100 * 1000 * 1000 };
    for (unsigned loop = 1;; loop++) {
        nanosleep(&tick, NULL);
        if (loop % 5 == 0)
            load_values();
        int b1 = *at(HUD_BYTE_1), b2 = *at(HUD_BYTE_2);
        if (b1 != last1 || b2 != last2) {
            log_hud(b1, b2);
            last1 = b1;
            last2 = b2;
        }
    }
}
