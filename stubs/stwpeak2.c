/*
 * Stand-in for the CAN adapter driver library (default name stwpeak2.dll) that CANIO.CANHandler
 * loads: a bus with one adapter on it, and no hardware behind it.
 * CAN_Bitrate and CAN_Init put the adapter on the bus and CAN_Exit takes it off; while it is off,
 * sending and reading fail. Frames the program sends are kept for the other nodes of the bus, and
 * frames the other nodes put on the bus are what CAN_Read_extMsg returns, oldest first.
 * CANstub_Put and CANstub_Take let a test be the other nodes. Every call returns 0 on success.
 * Built with gcc as stwpeak2.dll.
 */
#include <pthread.h>
#include <stdint.h>

/* Record layout of CANIO.CANMsg_ext: bit 31 of the identifier flags an extended frame. */
typedef struct
{
    uint32_t u32_id;
    uint8_t u8_length;
    uint8_t u8_overrun;
    uint8_t au8_data[8];
} CANMsg_ext;

#define QUEUE_SIZE 4096

typedef struct
{
    CANMsg_ext at_frames[QUEUE_SIZE];
    unsigned int u32_first;
    unsigned int u32_count;
} FrameQueue;

/* The SELRIVAN keep-alive thread sends while the window's timer reads, so one mutex guards all. */
static pthread_mutex_t mt_lock = PTHREAD_MUTEX_INITIALIZER;
static FrameQueue mt_toProgram;
static FrameQueue mt_fromProgram;
static int ms32_onBus;

static int Push(FrameQueue *pt_queue, const CANMsg_ext *pt_msg)
{
    if (pt_queue->u32_count == QUEUE_SIZE)
    {
        return 1;
    }
    pt_queue->at_frames[(pt_queue->u32_first + pt_queue->u32_count) % QUEUE_SIZE] = *pt_msg;
    pt_queue->u32_count++;
    return 0;
}

static int Pop(FrameQueue *pt_queue, CANMsg_ext *pt_msg)
{
    if (pt_queue->u32_count == 0)
    {
        return 1;
    }
    *pt_msg = pt_queue->at_frames[pt_queue->u32_first];
    pt_queue->u32_first = (pt_queue->u32_first + 1) % QUEUE_SIZE;
    pt_queue->u32_count--;
    return 0;
}

static int SetOnBus(int s32_onBus)
{
    pthread_mutex_lock(&mt_lock);
    ms32_onBus = s32_onBus;
    pthread_mutex_unlock(&mt_lock);
    return 0;
}

/* Takes the next frame from a queue; only the program's own calls need the adapter on the bus. */
static int Transfer(FrameQueue *pt_queue, CANMsg_ext *pt_msg, int s32_send, int s32_needBus)
{
    int s32_result = 1;
    pthread_mutex_lock(&mt_lock);
    if (ms32_onBus || !s32_needBus)
    {
        s32_result = s32_send ? Push(pt_queue, pt_msg) : Pop(pt_queue, pt_msg);
    }
    pthread_mutex_unlock(&mt_lock);
    return s32_result;
}

int CAN_Init(void)
{
    return SetOnBus(1);
}

int CAN_Exit(void)
{
    return SetOnBus(0);
}

int CAN_Bitrate(int32_t s32_baud)
{
    (void)s32_baud;
    return SetOnBus(1);
}

int CAN_Read_extMsg(CANMsg_ext *pt_msg)
{
    return Transfer(&mt_toProgram, pt_msg, 0, 1);
}

int CAN_Send_extMsg(CANMsg_ext *pt_msg)
{
    return Transfer(&mt_fromProgram, pt_msg, 1, 1);
}

/* No dialog here: the settings are reported as changed. */
int CANext_InterfaceSetup(uint8_t u8_channel)
{
    (void)u8_channel;
    return 1;
}

/* Another node puts a frame on the bus. */
int CANstub_Put(CANMsg_ext *pt_msg)
{
    return Transfer(&mt_toProgram, pt_msg, 1, 0);
}

/* Another node takes the next frame the program sent; nonzero when none is waiting. */
int CANstub_Take(CANMsg_ext *pt_msg)
{
    return Transfer(&mt_fromProgram, pt_msg, 0, 0);
}
