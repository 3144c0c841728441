# Zbieraj żółte kółka strzałkami. Zamknij okno, aby zakończyć.
import random

import pygame

pygame.init()
screen = pygame.display.set_mode((640, 480))
pygame.display.set_caption("Pygame demo")
clock = pygame.time.Clock()
font = pygame.font.Font(None, 36)

player = pygame.Rect(300, 220, 40, 40)
coin = pygame.Rect(random.randint(0, 620), random.randint(0, 460), 20, 20)
score = 0
running = True

while running:
    for event in pygame.event.get():
        if event.type == pygame.QUIT:
            running = False

    keys = pygame.key.get_pressed()
    player.x += (keys[pygame.K_RIGHT] - keys[pygame.K_LEFT]) * 5
    player.y += (keys[pygame.K_DOWN] - keys[pygame.K_UP]) * 5
    player.clamp_ip(screen.get_rect())

    if player.colliderect(coin):
        score += 1
        coin.topleft = (random.randint(0, 620), random.randint(0, 460))

    screen.fill((30, 30, 60))
    pygame.draw.rect(screen, (80, 200, 120), player)
    pygame.draw.ellipse(screen, (250, 210, 60), coin)
    screen.blit(font.render(f"Punkty: {score}", True, (255, 255, 255)), (10, 10))
    pygame.display.flip()
    clock.tick(60)

pygame.quit()
