/* Stand-in for steam_api64.dll (the Steam client's sign-in service), built as libsteam_api64.so for
   Mono. It is not the Steam client: initialisation always succeeds for one local user with a 17-digit
   Steam id, and GetAuthTicketForWebApi queues the ticket callback (kind 168: handle, result 1, length,
   ticket bytes) for the manual dispatch that SteamSession polls. The ticket is text naming the user,
   the identity it was asked for, its handle and a random part, so a login server stand-in can see
   whose ticket it got. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define STEAM_ID 76561198000000001ULL
#define TICKET_CALLBACK 168

typedef struct { int32_t user; int32_t kind; void *data; int32_t size; } callback;
typedef struct pending { callback value; struct pending *next; } pending;

static int user_interface;
static uint32_t next_handle = 1;
static pending *queue;

int32_t SteamAPI_InitFlat(char *error) { if (error) error[0] = 0; return 0; }

void SteamAPI_Shutdown(void)
{
    while (queue) { pending *head = queue; queue = head->next; free(head->value.data); free(head); }
}

void *SteamAPI_SteamUser_v023(void) { return &user_interface; }

uint64_t SteamAPI_ISteamUser_GetSteamID(void *self) { (void)self; return STEAM_ID; }

int32_t SteamAPI_GetHSteamPipe(void) { return 1; }

void SteamAPI_ManualDispatch_Init(void) { }

void SteamAPI_ManualDispatch_RunFrame(int32_t pipe) { (void)pipe; }

uint32_t SteamAPI_ISteamUser_GetAuthTicketForWebApi(void *self, const char *identity)
{
    (void)self;
    char ticket[256];
    unsigned random_part = 0;
    FILE *source = fopen("/dev/urandom", "rb");
    if (source) { if (fread(&random_part, sizeof random_part, 1, source) != 1) random_part = 0; fclose(source); }
    uint32_t handle = next_handle++;
    int length = snprintf(ticket, sizeof ticket, "%llu:%s:%u:%08x", (unsigned long long)STEAM_ID, identity ? identity : "", handle, random_part);
    if (length < 1 || length >= (int)sizeof ticket) return 0;
    pending *item = calloc(1, sizeof *item);
    uint8_t *data = malloc(12 + length);
    if (!item || !data) { free(item); free(data); return 0; }
    int32_t header[3] = { (int32_t)handle, 1, length };
    memcpy(data, header, sizeof header);
    memcpy(data + 12, ticket, length);
    item->value.user = 1; item->value.kind = TICKET_CALLBACK; item->value.data = data; item->value.size = 12 + length;
    pending **tail = &queue;
    while (*tail) tail = &(*tail)->next;
    *tail = item;
    return handle;
}

void SteamAPI_ISteamUser_CancelAuthTicket(void *self, uint32_t handle) { (void)self; (void)handle; }

uint8_t SteamAPI_ManualDispatch_GetNextCallback(int32_t pipe, callback *out)
{
    (void)pipe;
    if (!queue) return 0;
    *out = queue->value;
    return 1;
}

void SteamAPI_ManualDispatch_FreeLastCallback(int32_t pipe)
{
    (void)pipe;
    if (!queue) return;
    pending *head = queue;
    queue = head->next;
    free(head->value.data);
    free(head);
}
