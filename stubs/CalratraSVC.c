/* Stand-in for the engine's COM local server CalratraSVC.exe: /RegServer records its registration
   in <its own path>.registered, /UnregServer removes that record; exit code 0 when done. */
#include <errno.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char record[4096];
    FILE *file;
    ssize_t n = readlink("/proc/self/exe", record, sizeof record - sizeof ".registered");
    if (n < 0)
        return 1;
    strcpy(record + n, ".registered");
    if (argc == 2 && strcmp(argv[1], "/RegServer") == 0)
        return !(file = fopen(record, "w")) || fclose(file) != 0;
    if (argc == 2 && strcmp(argv[1], "/UnregServer") == 0)
        return remove(record) != 0 && errno != ENOENT;
    return 2;
}
