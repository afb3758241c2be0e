/*
 * STAND-IN for cfgmgr32.dll (Windows only), reached through the dllmaps of DALTALIX.dll.config:
 * the device tree holds no device node, so every lookup answers CR_NO_SUCH_DEVNODE.
 */
#include <stdint.h>

#define CR_NO_SUCH_DEVNODE 0x0D

int CM_Locate_DevNode(uint32_t *devInst, const char *deviceId, int flags)
{
	(void)devInst; (void)deviceId; (void)flags;
	return CR_NO_SUCH_DEVNODE;
}

int CM_Get_Parent(uint32_t *parent, uint32_t devInst, uint32_t flags)
{
	(void)parent; (void)devInst; (void)flags;
	return CR_NO_SUCH_DEVNODE;
}

int CM_Get_Device_ID(uint32_t devInst, char *buffer, int length, int flags)
{
	(void)devInst; (void)buffer; (void)length; (void)flags;
	return CR_NO_SUCH_DEVNODE;
}

int CM_Get_DevNode_Status(int *status, int *problem, uint32_t devInst, int flags)
{
	(void)status; (void)problem; (void)devInst; (void)flags;
	return CR_NO_SUCH_DEVNODE;
}

int CM_Get_DevNode_Registry_Property(uint32_t devInst, uint32_t property, uint32_t *type, void *buffer,
	uint32_t *length, uint32_t flags)
{
	(void)devInst; (void)property; (void)type; (void)buffer; (void)length; (void)flags;
	return CR_NO_SUCH_DEVNODE;
}
